namespace Landedex.Models
{
    /// <summary>
    /// A build's status as the host agent hub returns it; the host agent only passes it on.
    /// </summary>
    public class BuildStatusModel
    {
    }
}
