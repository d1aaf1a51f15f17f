using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Landedex.Services;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// A Linux Hyper-V guest exchanges key-value pairs with its host through the KVP daemon's
    /// pool files: records of a 512-byte key and a 2048-byte value, NUL-padded. The host's items
    /// are in .kvp_pool_0; what the guest writes to .kvp_pool_1 the host reads as the guest's
    /// items. The agent says WorkerStarted=true, waits for StartJob=true and then reads
    /// LandedexUrl and WorkerId (the host's exact names). Setting KvpPoolDirectory names another
    /// folder than /var/lib/hyperv.
    /// </summary>
    public class LinuxHyperVMetadataReader : IMetadataReader
    {
        private const int KEY_SIZE = 512;
        private const int VALUE_SIZE = 2048;

        private readonly IApplicationSettings _settings;

        public LinuxHyperVMetadataReader(IApplicationSettings settings)
        {
            _settings = settings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            var directory = _settings.GetSetting("KvpPoolDirectory") ?? "/var/lib/hyperv";
            WriteItem(Path.Combine(directory, ".kvp_pool_1"), "WorkerStarted", "true");

            while (true)
            {
                var items = ReadItems(Path.Combine(directory, ".kvp_pool_0"));
                if (items.TryGetValue("StartJob", out var startJob) && startJob == "true"
                    && items.TryGetValue("LandedexUrl", out var url) && items.TryGetValue("WorkerId", out var workerId))
                {
                    return new WorkerMetadata { LandedexUrl = url, WorkerId = workerId };
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        public static Dictionary<string, string> ReadItems(string poolFile)
        {
            var items = new Dictionary<string, string>();
            if (!File.Exists(poolFile))
            {
                return items;
            }

            var data = File.ReadAllBytes(poolFile);
            for (int offset = 0; offset + KEY_SIZE + VALUE_SIZE <= data.Length; offset += KEY_SIZE + VALUE_SIZE)
            {
                items[Field(data, offset, KEY_SIZE)] = Field(data, offset + KEY_SIZE, VALUE_SIZE);
            }
            return items;
        }

        /// <summary>
        /// Replaces the item's record, or adds one.
        /// </summary>
        public static void WriteItem(string poolFile, string key, string value)
        {
            var items = ReadItems(poolFile);
            items[key] = value;
            // The other side may read the pool meanwhile; it sees whole records or fewer of them.
            using var stream = new FileStream(poolFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            foreach (var item in items)
            {
                stream.Write(Record(item.Key, KEY_SIZE));
                stream.Write(Record(item.Value, VALUE_SIZE));
            }
        }

        private static string Field(byte[] data, int offset, int size)
        {
            var end = Array.IndexOf(data, (byte)0, offset, size);
            return Encoding.UTF8.GetString(data, offset, (end == -1 ? offset + size : end) - offset);
        }

        private static byte[] Record(string text, int size)
        {
            var record = new byte[size];
            var bytes = Encoding.UTF8.GetBytes(text);
            Array.Copy(bytes, record, Math.Min(bytes.Length, size - 1));
            return record;
        }
    }
}
