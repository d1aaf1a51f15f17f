using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Models;

namespace Landedex.HostAgent
{
    /// <summary>
    /// A cloud that keeps the configured number of workers: it names them (names are unique
    /// across clouds, since they key the Workers table), fills their configuration from its
    /// settings, starts new ones, deletes the ones no longer wanted, and answers what its workers
    /// ask of it. Started again with the same configuration after a restart, it resumes the workers
    /// stored in the database under the same names.
    /// </summary>
    public abstract class WorkerCloudBase<TSettings, TWorker> : WorkerCloudBase, IWorkerCloud
        where TSettings : CloudSettings, new()
        where TWorker : IWorker
    {
        private readonly List<IWorker> _workers = new List<IWorker>();

        // Workers this cloud has deleted: their rows stay until their loops end, and a later
        // start takes them for no orphans.
        private readonly HashSet<string> _deleted = new HashSet<string>();

        protected WorkerCloudBase(IAppHost appHost, IAppData appData) : base(appHost, appData)
        {
        }

        public BuildCloudConfigurationModel Configuration { get; private set; }

        public TSettings Settings { get; private set; }

        public override List<IWorker> Workers => _workers;

        protected override int BuildCloudId => Configuration.BuildCloudId;

        public int GetJobStartTimeout()
        {
            return Settings.JobStartTimeout > 0 ? Settings.JobStartTimeout : AppSettings.DefaultJobStartTimeout;
        }

        public string GetImagePath(string imageName) => FindImage(imageName)?.Path;

        public string GetImageOsType(string imageName) => FindImage(imageName)?.OsType;

        public string GetDefaultImagePath() => DefaultImage?.Path;

        public string GetDefaultImageOsType() => DefaultImage?.OsType;

        private CloudImage DefaultImage => Settings.Images.FirstOrDefault(i => i.IsDefault) ?? Settings.Images.FirstOrDefault();

        private CloudImage FindImage(string imageName)
        {
            return Settings.Images.FirstOrDefault(i => string.Equals(i.Name, imageName, StringComparison.OrdinalIgnoreCase));
        }

        public void Start(BuildCloudConfigurationModel configuration)
        {
            Configuration = configuration;
            Settings = configuration.Settings?.ToObject<TSettings>() ?? new TSettings();

            var names = Enumerable.Range(1, Math.Max(0, Settings.Workers)).Select(GetWorkerName).ToList();
            var removed = new List<string>();
            lock (_workers)
            {
                foreach (var worker in _workers.Where(w => !names.Contains(w.Name)).ToList())
                {
                    worker.Delete();
                    _workers.Remove(worker);
                    removed.Add(worker.Name);
                }

                // Rows of workers this cloud never had in memory, such as the ones left when the
                // worker count went down while the agent was stopped.
                using (var db = new Data.HostAgentContext())
                {
                    foreach (var orphan in db.Workers.Where(w => w.CloudId == BuildCloudId).Select(w => w.WorkerName).ToList()
                        .Where(name => !names.Contains(name) && !removed.Contains(name) && !_deleted.Contains(name)))
                    {
                        CreateWorker(orphan).Delete();
                        removed.Add(orphan);
                    }
                }
                _deleted.UnionWith(removed);

                for (int i = 0; i < names.Count; i++)
                {
                    var worker = (TWorker)_workers.FirstOrDefault(w => w.Name == names[i]);
                    var created = worker == null;
                    if (created)
                    {
                        worker = CreateWorker(names[i]);
                        _workers.Add(worker);
                    }

                    // A changed configuration is seen by a running worker, which recreates its
                    // machine.
                    Configure(worker, i);

                    if (created)
                    {
                        worker.Start();
                    }
                }
            }

            if (removed.Count > 0)
            {
                _ = UpdateAvailabilityWhenDeleted(removed);
            }
        }

        public Task Delete()
        {
            lock (_workers)
            {
                foreach (var worker in _workers)
                {
                    worker.Delete();
                }
                _workers.Clear();
            }
            return UpdateAvailabilityWhenDeleted(null);
        }

        /// <summary>
        /// Workers remove their machines and rows as their loops end. Once the rows of the named
        /// workers (all, for null) are gone, or after two minutes, the server is told the cloud's
        /// availability, as the workers tell it when their status changes.
        /// </summary>
        private async Task UpdateAvailabilityWhenDeleted(List<string> names)
        {
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (DateTime.UtcNow < deadline)
            {
                using (var db = new Data.HostAgentContext())
                {
                    if (!db.Workers.Any(w => w.CloudId == BuildCloudId && (names == null || names.Contains(w.WorkerName))))
                    {
                        break;
                    }
                }
                await Task.Delay(500);
            }
            await AppHost.UpdateCloudAvailability(BuildCloudId, GetAvailableWorkers(), GetBusyWorkers());
        }

        /// <summary>
        /// Only clouds that export their workers have snapshots to delete.
        /// </summary>
        public virtual Task DeleteSnapshot(string snapshotName)
        {
            return Task.CompletedTask;
        }

        protected string GetWorkerName(int index)
        {
            return $"{Configuration.CloudType}-{Configuration.BuildCloudId}-{index}".ToLowerInvariant();
        }

        protected abstract TWorker CreateWorker(string name);

        /// <summary>
        /// Fills the worker's configuration from the settings; index counts the workers from 0.
        /// Workers that read the settings themselves have none to fill.
        /// </summary>
        protected virtual void Configure(TWorker worker, int index)
        {
        }
    }
}
