using System.IO;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;

namespace Landedex.HostAgent.Data
{
    /// <summary>
    /// The host agent's SQLite database in DataDir: the clouds and every worker's state. Workers
    /// of all kinds share the Workers table, told apart by the Discriminator column. Each user
    /// opens a short-lived context of its own.
    /// </summary>
    public class HostAgentContext : DbContext
    {
        public DbSet<Cloud> Clouds { get; set; }

        public DbSet<WorkerMetadataBase> Workers { get; set; }

        public DbSet<DockerWorkerMetadata> DockerWorkers { get; set; }

        public DbSet<HypervWorkerMetadata> HypervWorkers { get; set; }

        public DbSet<ParallelsWorkerMetadata> ParallelsWorkers { get; set; }

        public DbSet<ProcessWorkerMetadata> ProcessWorkers { get; set; }

        public DbSet<VMwareWorkerMetadata> VMwareWorkers { get; set; }

        /// <summary>
        /// DataDir, with a relative one taken from the application folder.
        /// </summary>
        public static string DataDirectory => Path.Combine(EnvironmentUtility.GetApplicationDirectory(), AppSettings.DataDir ?? "data");

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + Path.Combine(DataDirectory, "host-agent.db"));
        }
    }
}
