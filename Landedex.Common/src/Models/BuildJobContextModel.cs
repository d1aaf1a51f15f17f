namespace Landedex.Models
{
    /// <summary>
    /// A worker's job context as the host agent hub returns it; the host agent only passes it on.
    /// </summary>
    public class BuildJobContextModel
    {
    }
}
