namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// Where the agent runs, which decides how it learns its server and worker id. The first
    /// member is the mode of an agent installed on a machine of its own.
    /// </summary>
    public enum BuildAgentMode
    {
        HostedAgent,
        BuildWorkerApi,
        AmazonEC2,
        VSphere,
        Docker,
        GoogleGCE,
        Process,
        HyperV,
        LandedexInDocker,
        LocalPhysicalMachine,
        LocalVirtualMachine,
        SshVirtualMachine
    }

    /// <summary>
    /// The agent's settings (the LandeDex section); the LANDEDEX_BUILD_AGENT_* variables override
    /// them at start.
    /// </summary>
    public class BuildAgentConfiguration
    {
        public BuildAgentMode Mode { get; set; }

        public string ProjectBuildsDirectory { get; set; }

        public bool DoNotDeleteBuildFolderOnFinish { get; set; }
    }
}
