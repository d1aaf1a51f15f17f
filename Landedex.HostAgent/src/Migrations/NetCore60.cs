/*
 * Renames six columns of the Workers table from a VMwareWorkerMetadata_ prefix to a
 * HypervWorkerMetadata_ prefix as an Entity Framework Core migration. Up renames the columns in
 * place, so the values stored in them are kept. Down applies the inverse rename for each pair and
 * restores the earlier names. BuildTargetModel records the model as it stands after Up: a single
 * Workers table holds every worker kind, told apart by a string discriminator, and each row
 * belongs to a required Cloud. In that model the HypervWorkerMetadata properties read from the
 * renamed columns. No rows are copied or converted; only column names change.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Landedex.HostAgent.Data;

#nullable disable

namespace Landedex.HostAgent.Migrations
{
    /// <summary>
    /// DbContext ties this migration to HostAgentContext, and the Migration ID is the key EF uses
    /// to order migrations and to record applied ones in its history table, so changing it makes EF
    /// treat this as a different migration.
    /// </summary>
    [DbContext(typeof(HostAgentContext))]
    [Migration("20220813012203_NetCore60")]
    public class NetCore60 : Migration
    {
        /// <summary>
        /// Each rename keeps the column's data and type. No target name equals any source name, so
        /// the six renames could run in any order without a collision.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Values stored under VMwareWorkerMetadata_Preheated become visible to
            // HypervWorkerMetadata.Preheated, which the target model binds to the new name.
            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_Preheated",
                table: "Workers",
                newName: "HypervWorkerMetadata_Preheated");

            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_ImagePath",
                table: "Workers",
                newName: "HypervWorkerMetadata_ImagePath");

            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_ImageOsType",
                table: "Workers",
                newName: "HypervWorkerMetadata_ImageOsType");

            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_ImageDirectory",
                table: "Workers",
                newName: "HypervWorkerMetadata_ImageDirectory");

            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_CustomImage",
                table: "Workers",
                newName: "HypervWorkerMetadata_CustomImage");

            migrationBuilder.RenameColumn(
                name: "VMwareWorkerMetadata_CreateIdleWorker",
                table: "Workers",
                newName: "HypervWorkerMetadata_CreateIdleWorker");
        }

        /// <summary>
        /// Reverses Up one-to-one: each HypervWorkerMetadata_ column gets back its
        /// VMwareWorkerMetadata_ name. Running Up then Down leaves the same column set as before
        /// Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_Preheated",
                table: "Workers",
                newName: "VMwareWorkerMetadata_Preheated");

            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_ImagePath",
                table: "Workers",
                newName: "VMwareWorkerMetadata_ImagePath");

            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_ImageOsType",
                table: "Workers",
                newName: "VMwareWorkerMetadata_ImageOsType");

            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_ImageDirectory",
                table: "Workers",
                newName: "VMwareWorkerMetadata_ImageDirectory");

            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_CustomImage",
                table: "Workers",
                newName: "VMwareWorkerMetadata_CustomImage");

            migrationBuilder.RenameColumn(
                name: "HypervWorkerMetadata_CreateIdleWorker",
                table: "Workers",
                newName: "VMwareWorkerMetadata_CreateIdleWorker");
        }

        /// <summary>
        /// Describes the model after Up as metadata only; it issues no SQL. If a property mapping
        /// here disagrees with the renames above, later migrations generated by EF would try to
        /// correct the difference.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version that produced this model snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.0");

            // Clouds has an integer key CloudId and stores its configuration as one JSON text
            // column, so the database doesn't check the configuration's content.
            modelBuilder.Entity("Landedex.HostAgent.Data.Cloud", b =>
                {
                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("CloudId");

                    b.ToTable("Clouds");
                });

            // Base of a table-per-hierarchy mapping: every worker subtype below is stored as a row
            // of this one Workers table. Columns for subtype-only properties stay empty on rows of
            // other kinds.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    // WorkerName is the primary key for the whole hierarchy, so two workers of
                    // different kinds still can't share a name.
                    b.Property<string>("WorkerName")
                        .HasColumnType("TEXT");

                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    // Required, so every row carries the name of its concrete type. EF reads this
                    // value to pick which subtype to build when it loads the row.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("JobId")
                        .HasColumnType("TEXT");

                    b.Property<string>("JobName")
                        .HasColumnType("TEXT");

                    // JobTimeout and Status are non-nullable integers, so every row holds a value
                    // even when no job is set; Status is stored as a number rather than text.
                    b.Property<int>("JobTimeout")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastException")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // DateTime is stored as TEXT here, so comparisons and sorting in SQL work on
                    // the stored string form.
                    b.Property<DateTime>("StatusUpdated")
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT");

                    // Booleans are stored as INTEGER columns, as with every bool property in this
                    // model.
                    b.Property<bool>("WorkerV2")
                        .HasColumnType("INTEGER");

                    b.HasKey("WorkerName");

                    // Index on the foreign key to Clouds, which speeds lookups of a cloud's
                    // workers and the cascade delete set up at the end.
                    b.HasIndex("CloudId");

                    b.ToTable("Workers");

                    // A row whose Discriminator equals WorkerMetadataBase is loaded as the base
                    // type itself, not as a subtype.
                    b.HasDiscriminator<string>("Discriminator").HasValue("WorkerMetadataBase");
                });

            // ContainerId and ImageName are declared only on this subtype, so they map to plain
            // columns with no prefix.
            modelBuilder.Entity("Landedex.HostAgent.Data.DockerWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<string>("ContainerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageName")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("DockerWorkerMetadata");
                });

            // Properties that share a name with a sibling subtype (CreateIdleWorker, CustomImage,
            // ImageDirectory, ImageOsType, ImagePath, Preheated) get explicit
            // HypervWorkerMetadata_ column names. These are the names Up renames to, so this block
            // and Up must stay in step.
            modelBuilder.Entity("Landedex.HostAgent.Data.HypervWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("CpuCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CpuGuestRunTimeAvg")
                        .HasColumnType("INTEGER");

                    // Bound to a column renamed in Up; a row's old
                    // VMwareWorkerMetadata_CreateIdleWorker value is read here after migrating.
                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER")
                        .HasColumnName("HypervWorkerMetadata_CreateIdleWorker");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER")
                        .HasColumnName("HypervWorkerMetadata_CustomImage");

                    b.Property<string>("DefaultGateway")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DisableNetbios")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecMax")
                        .HasColumnType("INTEGER");

                    // Running byte totals use long while per-second averages and maxima use int.
                    // An int stops at 2,147,483,647, about 2 GiB, so a total above that only fits
                    // in a long column.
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

                    // ImageDirectory also exists on the VMware subtype, so this property is given
                    // its own prefixed column.
                    b.Property<string>("ImageDirectory")
                        .HasColumnType("TEXT")
                        .HasColumnName("HypervWorkerMetadata_ImageDirectory");

                    b.Property<string>("ImageOsType")
                        .HasColumnType("TEXT")
                        .HasColumnName("HypervWorkerMetadata_ImageOsType");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("HypervWorkerMetadata_ImagePath");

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

                    // The last of the six renamed columns; the other Hyperv-only properties keep
                    // unprefixed names.
                    b.Property<bool>("Preheated")
                        .HasColumnType("INTEGER")
                        .HasColumnName("HypervWorkerMetadata_Preheated");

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

            // Uses its own ParallelsWorkerMetadata_ prefix for the five shared property names, so
            // its values never land in the Hyperv or VMware columns. It has no ImageDirectory
            // property.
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

            // Adds only ProcessId; rows of this kind leave the image and VM columns empty.
            modelBuilder.Entity("Landedex.HostAgent.Data.ProcessWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("ProcessId")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ProcessWorkerMetadata");
                });

            // No HasColumnName is given, so EF maps these properties to columns named after the
            // property itself, such as CreateIdleWorker. These differ from the
            // VMwareWorkerMetadata_ names that Up renames away.
            modelBuilder.Entity("Landedex.HostAgent.Data.VMwareWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER");

                    // DisplayUI and WorkerPath exist only on this subtype.
                    b.Property<bool>("DisplayUI")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImageDirectory")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageOsType")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Preheated")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkerPath")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("VMwareWorkerMetadata");
                });

            // A second block for the base type adds its relationship after all entity types are
            // declared.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    // A required foreign key on CloudId with cascade delete: deleting a Cloud row
                    // also deletes every worker row of any kind that points to it. WithMany has no
                    // argument, so Cloud has no collection navigation back to its workers.
                    b.HasOne("Landedex.HostAgent.Data.Cloud", "Cloud")
                        .WithMany()
                        .HasForeignKey("CloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Exposes the Cloud reference on each worker so that it can be loaded together
                    // with the row.
                    b.Navigation("Cloud");
                });
#pragma warning restore 612, 618
        }
    }
}
