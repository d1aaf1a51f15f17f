/*
 * Extends the SQLite-typed schema behind HostAgentContext so that a Parallels worker kind can be
 * stored in the shared Workers table. Up adds five nullable columns, Down drops the same five, and
 * BuildTargetModel records the whole entity model as it stands once Up has run. In that model
 * every worker kind lives in one Workers table, with rows told apart by a Discriminator text
 * column, and each worker row points at a Clouds row through CloudId. Entity Framework Core finds
 * the migration through the attributes on the class and runs Up or Down when the database is moved
 * forward or back.
 */
using System;
using Landedex.HostAgent.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Landedex.HostAgent.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to HostAgentContext. Entity Framework Core sorts
    /// the context's migrations by the ID in the Migration attribute and records that ID in its
    /// history table once the migration is applied.
    /// </summary>
    [DbContext(typeof(HostAgentContext))]
    [Migration("20191007165545_ParallelsWorkers")]
    public class ParallelsWorkers : Migration
    {
        /// <summary>
        /// Each column is nullable because rows of the base, Docker, Hyper-V and Process kinds
        /// share this table and carry no Parallels values. Rows already in the table receive NULL
        /// in every new column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The ParallelsWorkerMetadata_ prefix keeps these columns apart from the Hyper-V
            // kind's CreateIdleWorker, CustomImage, ImageOsType, ImagePath and Preheated, which
            // the target model maps to unprefixed columns of the same table. Each name here must
            // match a HasColumnName call in BuildTargetModel.
            migrationBuilder.AddColumn<bool>(
                name: "ParallelsWorkerMetadata_CreateIdleWorker",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ParallelsWorkerMetadata_CustomImage",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParallelsWorkerMetadata_ImageOsType",
                table: "Workers",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParallelsWorkerMetadata_ImagePath",
                table: "Workers",
                nullable: true);

            // The target model stores bool values in INTEGER columns. NULL here means the row
            // belongs to another worker kind or was written before these columns existed.
            migrationBuilder.AddColumn<bool>(
                name: "ParallelsWorkerMetadata_Preheated",
                table: "Workers",
                nullable: true);
        }

        /// <summary>
        /// Reverts Up by dropping the same five columns, so any Parallels values stored in them are
        /// lost. The names must stay identical to the ones added in Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ParallelsWorkerMetadata_CreateIdleWorker",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "ParallelsWorkerMetadata_CustomImage",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "ParallelsWorkerMetadata_ImageOsType",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "ParallelsWorkerMetadata_ImagePath",
                table: "Workers");

            migrationBuilder.DropColumn(
                name: "ParallelsWorkerMetadata_Preheated",
                table: "Workers");
        }

        /// <summary>
        /// Supplies the model that Entity Framework Core treats as current once this migration is
        /// applied. It is a fixed picture of the schema at this step, not the live context's
        /// configuration, so later model changes belong in later migrations rather than here.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            #pragma warning disable 612, 618
            // ProductVersion records which Entity Framework Core version produced this model
            // description.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.0.0");

            // Clouds rows are keyed by an integer CloudId. Their settings are kept as a single
            // JSON text value rather than as separate columns, so changes to the settings' shape
            // do not touch the schema.
            modelBuilder.Entity("Landedex.HostAgent.Data.Cloud", b =>
                {
                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("CloudId");

                    b.ToTable("Clouds");
                });

            // This is the base of the worker hierarchy. Every worker kind shares the WorkerName
            // key, so a worker name must be unique across all kinds, not just within one kind.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    b.Property<string>("WorkerName")
                        .HasColumnType("TEXT");

                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    // Discriminator is required because Entity Framework Core reads it to decide
                    // which subtype to build for each row. The HasValue calls in this method set
                    // the values the model recognises.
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

                    // DateTime is stored as TEXT, since SQLite has no native date column type.
                    b.Property<DateTime>("StatusUpdated")
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("WorkerV2")
                        .HasColumnType("INTEGER");

                    b.HasKey("WorkerName");

                    // The index on CloudId supports finding the workers of one cloud and the
                    // cascade delete declared at the end of this method.
                    b.HasIndex("CloudId");

                    b.ToTable("Workers");

                    // Rows of the base type itself carry "WorkerMetadataBase" as their
                    // discriminator value.
                    b.HasDiscriminator<string>("Discriminator").HasValue("WorkerMetadataBase");
                });

            // Docker workers add a container ID and an image name. For every other kind these
            // columns stay NULL.
            modelBuilder.Entity("Landedex.HostAgent.Data.DockerWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<string>("ContainerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageName")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("DockerWorkerMetadata");
                });

            // Hyper-V workers store their network settings, resource limits and sampled usage
            // figures as their own columns in the shared table.
            modelBuilder.Entity("Landedex.HostAgent.Data.HypervWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("CpuCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CpuGuestRunTimeAvg")
                        .HasColumnType("INTEGER");

                    // These Hyper-V properties keep their plain names as column names. That is why
                    // the Parallels kind's properties with the same names need the prefixed
                    // columns set further down.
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

                    // Running totals such as byte counts and disk size use long, while per-second
                    // rates, IOPS, averages and maximums use int. Both map to SQLite INTEGER.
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

            // The Parallels kind repeats five Hyper-V property names. HasColumnName points each
            // one at the prefixed column created in Up, so the two kinds never write to the same
            // column.
            modelBuilder.Entity("Landedex.HostAgent.Data.ParallelsWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnName("ParallelsWorkerMetadata_CreateIdleWorker")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CustomImage")
                        .HasColumnName("ParallelsWorkerMetadata_CustomImage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImageOsType")
                        .HasColumnName("ParallelsWorkerMetadata_ImageOsType")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImagePath")
                        .HasColumnName("ParallelsWorkerMetadata_ImagePath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Preheated")
                        .HasColumnName("ParallelsWorkerMetadata_Preheated")
                        .HasColumnType("INTEGER");

                    // Rows saved as Parallels workers get this discriminator value. It separates
                    // them from Hyper-V rows, which fill the unprefixed columns instead.
                    b.HasDiscriminator().HasValue("ParallelsWorkerMetadata");
                });

            // Process workers add only a process ID to the base columns.
            modelBuilder.Entity("Landedex.HostAgent.Data.ProcessWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("ProcessId")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ProcessWorkerMetadata");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    // Each worker must reference an existing cloud through CloudId, and Cloud has
                    // no collection navigation back to its workers. Deleting a cloud also deletes
                    // all worker rows that point at it.
                    b.HasOne("Landedex.HostAgent.Data.Cloud", "Cloud")
                        .WithMany()
                        .HasForeignKey("CloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
