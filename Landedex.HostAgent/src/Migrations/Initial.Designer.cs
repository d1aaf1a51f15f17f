using System;
using Landedex.HostAgent.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.HostAgent.Migrations
{
    [DbContext(typeof(HostAgentContext))]
    [Migration("20190102234715_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Clouds",
                columns: table => new
                {
                    CloudId = table.Column<int>(nullable: false),
                    ConfigurationJson = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clouds", x => x.CloudId);
                });

            migrationBuilder.CreateTable(
                name: "Workers",
                columns: table => new
                {
                    WorkerName = table.Column<string>(nullable: false),
                    CloudId = table.Column<int>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    WorkerV2 = table.Column<bool>(nullable: false),
                    JobId = table.Column<string>(nullable: true),
                    JobName = table.Column<string>(nullable: true),
                    JobTimeout = table.Column<int>(nullable: false),
                    LastError = table.Column<string>(nullable: true),
                    LastException = table.Column<string>(nullable: true),
                    StatusUpdated = table.Column<DateTime>(nullable: false),
                    WorkerId = table.Column<string>(nullable: true),
                    Discriminator = table.Column<string>(nullable: false),
                    ContainerId = table.Column<string>(nullable: true),
                    ImageName = table.Column<string>(nullable: true),
                    CpuCount = table.Column<int>(nullable: true),
                    CpuGuestRunTimeAvg = table.Column<int>(nullable: true),
                    CreateIdleWorker = table.Column<bool>(nullable: true),
                    CustomImage = table.Column<bool>(nullable: true),
                    DefaultGateway = table.Column<string>(nullable: true),
                    DisableNetbios = table.Column<bool>(nullable: true),
                    DiskReadBytesSecAvg = table.Column<int>(nullable: true),
                    DiskReadBytesSecMax = table.Column<int>(nullable: true),
                    DiskReadBytesTotal = table.Column<long>(nullable: true),
                    DiskReadIopsAvg = table.Column<int>(nullable: true),
                    DiskReadIopsMax = table.Column<int>(nullable: true),
                    DiskSizeBytesTotal = table.Column<long>(nullable: true),
                    DiskWriteBytesSecAvg = table.Column<int>(nullable: true),
                    DiskWriteBytesSecMax = table.Column<int>(nullable: true),
                    DiskWriteBytesTotal = table.Column<long>(nullable: true),
                    DiskWriteIopsAvg = table.Column<int>(nullable: true),
                    DiskWriteIopsMax = table.Column<int>(nullable: true),
                    DnsServerPrimary = table.Column<string>(nullable: true),
                    DnsServerSecondary = table.Column<string>(nullable: true),
                    Generation = table.Column<int>(nullable: true),
                    ImageDirectory = table.Column<string>(nullable: true),
                    ImageOsType = table.Column<string>(nullable: true),
                    ImagePath = table.Column<string>(nullable: true),
                    IpAddress = table.Column<string>(nullable: true),
                    MacAddressSpoofingEnabled = table.Column<bool>(nullable: true),
                    MaxDiskSizeQuotaMb = table.Column<int>(nullable: true),
                    MaxIOPS = table.Column<int>(nullable: true),
                    MaxIncomingTrafficQuotaMb = table.Column<int>(nullable: true),
                    MaxOutgoingTrafficQuotaMb = table.Column<int>(nullable: true),
                    MaxRamMB = table.Column<int>(nullable: true),
                    MemoryGuestVisibleMbytesAvg = table.Column<int>(nullable: true),
                    MemoryGuestVisibleMbytesMax = table.Column<int>(nullable: true),
                    MemoryPressureAvg = table.Column<int>(nullable: true),
                    MemoryPressureMax = table.Column<int>(nullable: true),
                    NestedVirtualizationEnabled = table.Column<bool>(nullable: true),
                    NetworkReceivedBytesSecAvg = table.Column<int>(nullable: true),
                    NetworkReceivedBytesSecMax = table.Column<int>(nullable: true),
                    NetworkReceivedBytesTotal = table.Column<long>(nullable: true),
                    NetworkSentBytesSecAvg = table.Column<int>(nullable: true),
                    NetworkSentBytesSecMax = table.Column<int>(nullable: true),
                    NetworkSentBytesTotal = table.Column<long>(nullable: true),
                    NetworkSwitchName = table.Column<string>(nullable: true),
                    NetworkVlan = table.Column<int>(nullable: true),
                    Partition = table.Column<string>(nullable: true),
                    Preheated = table.Column<bool>(nullable: true),
                    QueueName = table.Column<string>(nullable: true),
                    RamMB = table.Column<int>(nullable: true),
                    SampleCounter = table.Column<int>(nullable: true),
                    SubnetMask = table.Column<string>(nullable: true),
                    VmqEnabled = table.Column<bool>(nullable: true),
                    WorkerDirectory = table.Column<string>(nullable: true),
                    ProcessId = table.Column<int>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Workers", x => x.WorkerName);
                    table.ForeignKey(
                        name: "FK_Workers_Clouds_CloudId",
                        column: x => x.CloudId,
                        principalTable: "Clouds",
                        principalColumn: "CloudId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Workers_CloudId",
                table: "Workers",
                column: "CloudId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Workers");

            migrationBuilder.DropTable(
                name: "Clouds");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687");

            modelBuilder.Entity("Landedex.HostAgent.Data.Cloud", b =>
                {
                    b.Property<int>("CloudId");

                    b.Property<string>("ConfigurationJson");

                    b.HasKey("CloudId");

                    b.ToTable("Clouds");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    b.Property<string>("WorkerName")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CloudId");

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.Property<string>("JobId");

                    b.Property<string>("JobName");

                    b.Property<int>("JobTimeout");

                    b.Property<string>("LastError");

                    b.Property<string>("LastException");

                    b.Property<int>("Status");

                    b.Property<DateTime>("StatusUpdated");

                    b.Property<string>("WorkerId");

                    b.Property<bool>("WorkerV2");

                    b.HasKey("WorkerName");

                    b.HasIndex("CloudId");

                    b.ToTable("Workers");

                    b.HasDiscriminator<string>("Discriminator").HasValue("WorkerMetadataBase");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.DockerWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<string>("ContainerId");

                    b.Property<string>("ImageName");

                    b.HasDiscriminator().HasValue("DockerWorkerMetadata");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.HypervWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("CpuCount");

                    b.Property<int>("CpuGuestRunTimeAvg");

                    b.Property<bool>("CreateIdleWorker");

                    b.Property<bool>("CustomImage");

                    b.Property<string>("DefaultGateway");

                    b.Property<bool>("DisableNetbios");

                    b.Property<int>("DiskReadBytesSecAvg");

                    b.Property<int>("DiskReadBytesSecMax");

                    b.Property<long>("DiskReadBytesTotal");

                    b.Property<int>("DiskReadIopsAvg");

                    b.Property<int>("DiskReadIopsMax");

                    b.Property<long>("DiskSizeBytesTotal");

                    b.Property<int>("DiskWriteBytesSecAvg");

                    b.Property<int>("DiskWriteBytesSecMax");

                    b.Property<long>("DiskWriteBytesTotal");

                    b.Property<int>("DiskWriteIopsAvg");

                    b.Property<int>("DiskWriteIopsMax");

                    b.Property<string>("DnsServerPrimary");

                    b.Property<string>("DnsServerSecondary");

                    b.Property<int>("Generation");

                    b.Property<string>("ImageDirectory");

                    b.Property<string>("ImageOsType");

                    b.Property<string>("ImagePath");

                    b.Property<string>("IpAddress");

                    b.Property<bool>("MacAddressSpoofingEnabled");

                    b.Property<int>("MaxDiskSizeQuotaMb");

                    b.Property<int>("MaxIOPS");

                    b.Property<int>("MaxIncomingTrafficQuotaMb");

                    b.Property<int>("MaxOutgoingTrafficQuotaMb");

                    b.Property<int>("MaxRamMB");

                    b.Property<int>("MemoryGuestVisibleMbytesAvg");

                    b.Property<int>("MemoryGuestVisibleMbytesMax");

                    b.Property<int>("MemoryPressureAvg");

                    b.Property<int>("MemoryPressureMax");

                    b.Property<bool>("NestedVirtualizationEnabled");

                    b.Property<int>("NetworkReceivedBytesSecAvg");

                    b.Property<int>("NetworkReceivedBytesSecMax");

                    b.Property<long>("NetworkReceivedBytesTotal");

                    b.Property<int>("NetworkSentBytesSecAvg");

                    b.Property<int>("NetworkSentBytesSecMax");

                    b.Property<long>("NetworkSentBytesTotal");

                    b.Property<string>("NetworkSwitchName");

                    b.Property<int>("NetworkVlan");

                    b.Property<string>("Partition");

                    b.Property<bool>("Preheated");

                    b.Property<string>("QueueName");

                    b.Property<int>("RamMB");

                    b.Property<int>("SampleCounter");

                    b.Property<string>("SubnetMask");

                    b.Property<bool>("VmqEnabled");

                    b.Property<string>("WorkerDirectory");

                    b.HasDiscriminator().HasValue("HypervWorkerMetadata");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.ProcessWorkerMetadata", b =>
                {
                    b.HasBaseType("Landedex.HostAgent.Data.WorkerMetadataBase");

                    b.Property<int>("ProcessId");

                    b.HasDiscriminator().HasValue("ProcessWorkerMetadata");
                });

            modelBuilder.Entity("Landedex.HostAgent.Data.WorkerMetadataBase", b =>
                {
                    b.HasOne("Landedex.HostAgent.Data.Cloud", "Cloud")
                        .WithMany()
                        .HasForeignKey("CloudId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
