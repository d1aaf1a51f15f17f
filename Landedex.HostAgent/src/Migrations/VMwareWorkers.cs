/*
 * Adds VMware worker support to the agent's SQLite database by adding eight nullable columns to
 * the shared Workers table. Down removes them again, and BuildTargetModel records the full entity
 * model as it stands once this step is applied. All worker kinds (base, Docker, Hyper-V,
 * Parallels, process and VMware) live in that one table, and a Discriminator column tells them
 * apart. This is why VMware properties whose names clash with Hyper-V or Parallels ones get
 * prefixed column names. EF Core runs Up or Down through its migration tooling; nothing in the
 * application calls these methods.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Landedex.HostAgent.Data;

namespace Landedex.HostAgent.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to HostAgentContext. The Migration id is the
    /// key EF writes to its history table, and EF sorts by it to decide the order in which pending
    /// migrations run.
    /// </summary>
    [DbContext(typeof(HostAgentContext))]
    [Migration("20210922185844_VMwareWorkers")]
    public class VMwareWorkers : Migration
    {       
        /// <summary>
        /// Every column is added as nullable. Rows already in Workers belong to other worker kinds
        /// and have no VMware values, so a NOT NULL column without a default would break those
        /// rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The VMwareWorkerMetadata_ prefix keeps this column separate from the same-named
            // CreateIdleWorker property of Hyper-V and Parallels workers in the same table.
            // Without the prefix, the two kinds would share one column.
            migrationBuilder.AddColumn<bool>(
                name: "VMwareWorkerMetadata_CreateIdleWorker",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "VMwareWorkerMetadata_CustomImage",
                table: "Workers",
                nullable: true);

            // DisplayUI has no prefix because no other worker kind in the target model has a
            // property of that name, so nothing clashes with it.
            migrationBuilder.AddColumn<bool>(
                name: "DisplayUI",
                table: "Workers",
                nullable: true);

            // ImageDirectory is prefixed because Hyper-V workers already map a plain
            // ImageDirectory column. Parallels workers have no such property, which is why no
            // Parallels counterpart appears.
            migrationBuilder.AddColumn<string>(
                name: "VMwareWorkerMetadata_ImageDirectory",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VMwareWorkerMetadata_ImageOsType",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VMwareWorkerMetadata_ImagePath",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "VMwareWorkerMetadata_Preheated",
                table: "Workers",
                nullable: true);

            // WorkerPath is unique to VMware workers in the model, so it keeps its plain name,
            // like DisplayUI.
            migrationBuilder.AddColumn<string>(
                name: "WorkerPath",
                table: "Workers",
                nullable: true);
        }

        /// <summary>
        /// Drops exactly the eight columns that Up adds, using the same names, so the table returns
        /// to its earlier shape. Any VMware data stored in those columns is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_CreateIdleWorker",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_CustomImage",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "DisplayUI",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_ImageDirectory",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_ImageOsType",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_ImagePath",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "VMwareWorkerMetadata_Preheated",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "WorkerPath",
                table: "Workers");
        }

        /// <summary>
        /// This snapshot is never run against the database. EF compares it with the current model
        /// to work out what the next migration must change. It must match the column names and
        /// types that Up creates, or later migrations will be diffed against the wrong shape.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version that produced this model snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.2");

            // Each cloud is keyed by an integer id and keeps its whole configuration as one JSON
            // text column. Workers point back to it through CloudId.
            modelBuilder.Entity("Landedex.HostAgent.Data.Cloud", b =>
                {
                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("CloudId");

                    b.ToTable("Clouds");
                });

            // The base worker entity owns the Workers table (table-per-hierarchy). Its string
            // WorkerName is the primary key, so two workers of any kind with the same name cannot
            // coexist.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    b.Property<string>("WorkerName")
                        .HasColumnType("TEXT");

                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    // EF reads this required column to choose which class to build for each row.
                    // For example, a row whose value is "VMwareWorkerMetadata" becomes a
                    // VMwareWorkerMetadata, whose properties are read from the prefixed VMware
                    // columns.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("JobId")
                        .HasColumnType("TEXT");

                    b.Property<string>("JobName")
                        .HasColumnType("TEXT");

                    b.Property<int>("JobTimeout")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastException")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // SQLite has no date type, so the DateTime is stored as TEXT and converted by
                    // the provider.
                    b.Property<System.DateTime>("StatusUpdated")
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT");

                    // Booleans are stored as SQLite INTEGER values, 0 or 1. The same holds for
                    // every bool property below.
                    b.Property<bool>("WorkerV2")
                        .HasColumnType("INTEGER");

                    b.HasKey("WorkerName");

                    // Indexing the foreign key speeds up finding all workers of one cloud and the
                    // cascade delete configured at the end.
                    b.HasIndex("CloudId");

                    b.ToTable("Workers");

                    b.HasDiscriminator<string>("Discriminator").HasValue("WorkerMetadataBase");
                });

            // Docker workers add only a container id and an image name. Both go in their own
            // unprefixed columns in Workers.
            modelBuilder.Entity("Landedex.HostAgent.Data.DockerWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<string>("ContainerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageName")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("DockerWorkerMetadata");
                });

            // The Hyper-V worker has the most columns: network and quota settings plus averaged
            // and peak performance samples. Its image-related properties take the plain column
            // names that the VMware and Parallels types must avoid.
            modelBuilder.Entity("Landedex.HostAgent.Data.HypervWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("CpuCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CpuGuestRunTimeAvg")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DefaultGateway")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DisableNetbios")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecMax")
                        .HasColumnType("INTEGER");

                    // Running byte totals are long, while per-second rates are int. An int caps at
                    // 2,147,483,647, about 2 GB, which a cumulative byte count can pass.
                    b.Property<long>("DiskReadBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadIopsAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadIopsMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DiskSizeBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DiskWriteBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteIopsAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteIopsMax")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DnsServerPrimary")
                        .HasColumnType("TEXT");

                    b.Property<string>("DnsServerSecondary")
                        .HasColumnType("TEXT");

                    b.Property<int>("Generation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImageDirectory")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageOsType")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("IpAddress")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MacAddressSpoofingEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxDiskSizeQuotaMb")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxIOPS")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxIncomingTrafficQuotaMb")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxOutgoingTrafficQuotaMb")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxRamMB")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryGuestVisibleMbytesAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryGuestVisibleMbytesMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryPressureAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryPressureMax")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NestedVirtualizationEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkReceivedBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkReceivedBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NetworkReceivedBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkSentBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkSentBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NetworkSentBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NetworkSwitchName")
                        .HasColumnType("TEXT");

                    b.Property<int>("NetworkVlan")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Partition")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Preheated")
                        .HasColumnType("INTEGER");

                    b.Property<string>("QueueName")
                        .HasColumnType("TEXT");

                    b.Property<int>("RamMB")
                        .HasColumnType("INTEGER");

                    // SampleCounter sits beside the Avg and Max metrics and is stored as a plain
                    // integer like them.
                    b.Property<int>("SampleCounter")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubnetMask")
                        .HasColumnType("TEXT");

                    b.Property<bool>("VmqEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkerDirectory")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("HypervWorkerMetadata");
                });

            // The Parallels worker's image and idle-worker properties get the
            // ParallelsWorkerMetadata_ prefix for the same reason as the VMware ones: the names
            // clash with Hyper-V properties in the shared table.
            modelBuilder.Entity("Landedex.HostAgent.Data.ParallelsWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ParallelsWorkerMetadata_CreateIdleWorker");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ParallelsWorkerMetadata_CustomImage");

                    b.Property<string>("ImageOsType")
                        .HasColumnType("TEXT")
                        .HasColumnName("ParallelsWorkerMetadata_ImageOsType");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("ParallelsWorkerMetadata_ImagePath");

                    b.Property<bool>("Preheated")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ParallelsWorkerMetadata_Preheated");

                    b.HasDiscriminator().HasValue("ParallelsWorkerMetadata");
                });

            // Process workers add just the ProcessId column.
            modelBuilder.Entity("Landedex.HostAgent.Data.ProcessWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("ProcessId")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ProcessWorkerMetadata");
                });

            // This entity is the model side of Up. Its eight properties map one-to-one onto the
            // eight columns added there, with matching prefixed names.
            modelBuilder.Entity("Landedex.HostAgent.Data.VMwareWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER")
                        .HasColumnName("VMwareWorkerMetadata_CreateIdleWorker");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER")
                        .HasColumnName("VMwareWorkerMetadata_CustomImage");

                    // Mapped to the plain DisplayUI column, which matches the unprefixed AddColumn
                    // in Up.
                    b.Property<bool>("DisplayUI")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImageDirectory")
                        .HasColumnType("TEXT")
                        .HasColumnName("VMwareWorkerMetadata_ImageDirectory");

                    b.Property<string>("ImageOsType")
                        .HasColumnType("TEXT")
                        .HasColumnName("VMwareWorkerMetadata_ImageOsType");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("VMwareWorkerMetadata_ImagePath");

                    b.Property<bool>("Preheated")
                        .HasColumnType("INTEGER")
                        .HasColumnName("VMwareWorkerMetadata_Preheated");

                    // Mapped to the plain WorkerPath column that Up adds.
                    b.Property<string>("WorkerPath")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("VMwareWorkerMetadata");
                });

            // The cloud relationship is configured after all entity types are declared. Cascade
            // delete means removing a Cloud row also deletes every worker row with that CloudId.
            // IsRequired makes CloudId a mandatory foreign key, so each worker must reference an
            // existing cloud.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    b.HasOne("Landedex.HostAgent.Data.Cloud", "Cloud")
                        .WithMany()
                        .HasForeignKey("CloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
        }
    }
}
