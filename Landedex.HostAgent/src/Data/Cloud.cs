using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.HostAgent.Data
{
    /// <summary>
    /// A cloud as the server last configured it, kept so the clouds and their workers resume
    /// after a restart. The id is the server's.
    /// </summary>
    public class Cloud
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CloudId { get; set; }

        public string ConfigurationJson { get; set; }
    }
}
