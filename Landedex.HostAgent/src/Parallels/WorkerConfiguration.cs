namespace Landedex.HostAgent.Parallels
{
    /// <summary>
    /// ImagePath is the template VM's name, or "template/snapshot".
    /// </summary>
    public class WorkerConfiguration
    {
        public bool Preheated { get; set; }

        public string ImagePath { get; set; }

        public string ImageOsType { get; set; }
    }
}
