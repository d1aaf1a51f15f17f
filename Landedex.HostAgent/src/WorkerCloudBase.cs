/*
 * Base class for a worker cloud that tracks worker state in the HostAgentContext database,
 * filtered by the subclass's BuildCloudId. The count methods and the reservation method each open
 * a short-lived context. GetNextAvailableWorker finds a Ready row, then marks the matching
 * in-memory IWorker as Reserved.
 */
namespace Landedex.HostAgent
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class WorkerCloudBase
    {
        public IAppHost AppHost { get { return _appHost; } }
        public IAppData AppData { get { return _appData; } }

        /// <summary>
        /// One permit serializes reservations on this instance, so two callers cannot both pick the
        /// same Ready worker before it is marked Reserved.
        /// </summary>
        private readonly SemaphoreSlim _availableWorkerSemaphore = new SemaphoreSlim(1, 1);
        private readonly IAppHost _appHost;
        private readonly IAppData _appData;
        
        public WorkerCloudBase(IAppHost appHost, IAppData appData)
        {
            _appHost = appHost;
            _appData = appData;
        }
        
        public abstract List<IWorker> Workers { get; }
        protected abstract int BuildCloudId { get; }

        public int GetAvailableWorkers()
        {
            using var db = new Data.HostAgentContext();
            // Rows whose Status is not Ready count as busy here, so together the two counts cover
            // all of the cloud's workers.
            return db.Workers.Where(w => w.CloudId == BuildCloudId && w.Status == WorkerStatus.Ready).Count();
        }

        public int GetBusyWorkers()
        {
            using var db = new Data.HostAgentContext();
            return db.Workers.Where(w => w.CloudId == BuildCloudId && w.Status != WorkerStatus.Ready).Count();
        }

        public async Task<string> GetNextAvailableWorker()
        {
            await _availableWorkerSemaphore.WaitAsync();
            
            try
            {
                Data.WorkerMetadataBase workerMetadata;
                using (var db = new Data.HostAgentContext())
                {
                    // Ordering by name makes the pick deterministic: with "w1" and "w2" both
                    // Ready, "w1" is chosen.
                    workerMetadata = db.Workers.OrderBy(w => w.WorkerName).FirstOrDefault(w => w.CloudId == BuildCloudId && w.Status == WorkerStatus.Ready);
                }

                if (workerMetadata == null)
                {
                    // Null means no worker in this cloud is Ready.
                    return null;
                }

                // Single throws if no in-memory worker, or more than one, has that name; the
                // finally block still releases the semaphore.
                await Workers.Single(w => w.Name == workerMetadata.WorkerName).SetStatus(WorkerStatus.Reserved);
                return workerMetadata.WorkerId;
            }
            finally
            {
                _availableWorkerSemaphore.Release();
            }
        }
    }
}
