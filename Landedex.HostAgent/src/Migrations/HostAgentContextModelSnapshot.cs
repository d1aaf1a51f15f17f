/*
 * Describes to Entity Framework Core the database model that the migrations of HostAgentContext
 * have built so far, and is compared against the model built from the live entity classes when the
 * next migration is scaffolded. Entity types are named by string and keyed to table and column
 * names and store types. The worker metadata classes share one "Workers" table in a
 * table-per-hierarchy layout, with a "Discriminator" column choosing the CLR type of each row.
 * Relationships are declared in a second pass at the end, after every entity type has been
 * registered. Migration tooling rewrites this snapshot when a migration is added or removed, so
 * edits made here by hand are replaced and can skew the next computed difference.
 */
namespace Landedex.HostAgent.Migrations
{
    using System;
    using Landedex.HostAgent.Data;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

    /// <summary>
    /// Ties the snapshot to HostAgentContext, so migration commands pick it for that context only.
    /// </summary>
    [DbContext(typeof(HostAgentContext))]
    internal class HostAgentContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the full model in one call; every property and store type here must match the
        /// latest migration, or the next scaffolded migration will contain spurious or missing
        /// operations.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version the snapshot was produced with.
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.0");

            // Entity types are referenced by full name strings rather than typeof, so the snapshot
            // still compiles if a class is later renamed or removed.
            modelBuilder.Entity("Landedex.HostAgent.Data.Cloud", b =>
                {
                    // Non-nullable CLR types such as int and bool give NOT NULL columns, while
                    // string properties without IsRequired give nullable columns.
                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("CloudId");

                    b.ToTable("Clouds");
                });

            // Base of the worker hierarchy; its properties are common columns shared by every row
            // of the "Workers" table, whatever the subtype.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    // WorkerName is the string primary key, so two workers of different subtypes
                    // still cannot share a name.
                    b.Property<string>("WorkerName")
                        .HasColumnType("TEXT");

                    b.Property<int>("CloudId")
                        .HasColumnType("INTEGER");

                    // Required because EF Core reads this value on every query to decide which
                    // subclass to materialise for a row.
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

                    // The DateTime value is kept in a TEXT column rather than a numeric one.
                    b.Property<DateTime>("StatusUpdated")
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("WorkerV2")
                        .HasColumnType("INTEGER");

                    // A key on a string column means rows are found and updated by their name,
                    // with no separate numeric identity.
                    b.HasKey("WorkerName");

                    // Index backing the CloudId foreign key, so loading or cascading deletes for
                    // one cloud does not scan the whole table.
                    b.HasIndex("CloudId");

                    b.ToTable("Workers");

                    // Rows whose discriminator is "WorkerMetadataBase" are read back as the base
                    // type itself; each subtype below registers its own discriminator value for
                    // the same column.
                    b.HasDiscriminator<string>("Discriminator").HasValue("WorkerMetadataBase");
                });

            // Subtype columns live in the shared table and stay null for rows of other subtypes,
            // so no subtype column can be NOT NULL at the database level even when its CLR type is
            // non-nullable.
            modelBuilder.Entity("Landedex.HostAgent.Data.DockerWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<string>("ContainerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageName")
                        .HasColumnType("TEXT");

                    // The discriminator value stored for this subtype; changing it would leave
                    // existing rows mapped to no type unless they are rewritten.
                    b.HasDiscriminator().HasValue("DockerWorkerMetadata");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.HypervWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    // Hyper-V rows carry by far the most columns, mixing configuration values with
                    // averaged and peak usage figures.
                    b.Property<int>("CpuCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CpuGuestRunTimeAvg")
                        .HasColumnType("INTEGER");

                    // Hyper-V, Parallels and VMware metadata each declare CreateIdleWorker,
                    // CustomImage, ImageOsType, ImagePath and Preheated; the Hyper-V and Parallels
                    // copies get type-prefixed column names so they do not collide with the
                    // unprefixed VMware columns in the same table.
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

                    // Running totals use long while per-second averages and peaks use int; an int
                    // column caps a rate at 2,147,483,647, about 2 GiB per second, whereas a long
                    // total allows roughly 9.2 quintillion bytes.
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

                    // Also declared by VMwareWorkerMetadata, so this copy takes the prefixed
                    // column name.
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

                    // Same prefixing as the other shared names; renaming any of these columns in a
                    // migration requires the matching HasColumnName here to change with it.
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

            modelBuilder.Entity("Landedex.HostAgent.Data.ParallelsWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    // The Parallels variants of the shared properties, stored in their own
                    // prefixed columns apart from the Hyper-V and VMware ones.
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

            // Only adds a process identifier on top of the common worker columns.
            modelBuilder.Entity("Landedex.HostAgent.Data.ProcessWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("ProcessId")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ProcessWorkerMetadata");
                });

            // This subtype was given the plain column names for the properties it shares with its
            // siblings, so its ImagePath, ImageOsType and similar values sit in the unprefixed
            // columns.
            modelBuilder.Entity("Landedex.HostAgent.Data.VMwareWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<bool>("CreateIdleWorker")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CustomImage")
                        .HasColumnType("INTEGER");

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

                    // Present only on VMware rows; no sibling declares it, so it needs no prefix.
                    b.Property<string>("WorkerPath")
                        .HasColumnType("TEXT");

                    b.HasDiscriminator().HasValue("VMwareWorkerMetadata");
                });

            // A second block for the same entity adds its relationships rather than defining a new
            // type; relationships are emitted after all entities so the referenced Cloud type
            // already exists.
            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    // Each worker needs a Cloud; deleting a Cloud row cascades to delete its
                    // workers, and WithMany without an argument means Cloud has no collection
                    // navigation back to them.
                    b.HasOne("Landedex.HostAgent.Data.Cloud", "Cloud")
                        .WithMany()
                        .HasForeignKey("CloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Exposes the relationship through a Cloud navigation property on the worker
                    // base type, inherited by all subtypes.
                    b.Navigation("Cloud");
                });
        }
    }
}
