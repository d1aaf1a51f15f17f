using System;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Reads the worker metadata once, with the reader of the agent's mode at the time of the
    /// first call, which comes after the mode may have been overridden at start. Later calls get
    /// the same answer: some readers change the machine (its network) while reading.
    /// </summary>
    public class MetadataService : IMetadataService
    {
        private readonly IAgentSettings _agentSettings;
        private readonly IIndex<BuildAgentMode, IMetadataReader> _readers;
        private readonly object _lock = new object();
        private Task<WorkerMetadata> _metadata;

        public MetadataService(IAgentSettings agentSettings, IIndex<BuildAgentMode, IMetadataReader> readers)
        {
            _agentSettings = agentSettings;
            _readers = readers;
        }

        public Task<WorkerMetadata> GetWorkerMetadata()
        {
            lock (_lock)
            {
                if (_metadata == null)
                {
                    var mode = _agentSettings.GetSettings().Mode;
                    if (!_readers.TryGetValue(mode, out var reader))
                    {
                        throw new NotSupportedException($"Build agent mode '{mode}' has no worker metadata.");
                    }
                    Console.WriteLine($"Reading worker metadata for mode {mode}");
                    _metadata = reader.ReadMetadata();
                }
                return _metadata;
            }
        }
    }
}
