/*
 * Returns all workers from the host agent database, ordered by name; ToList runs the query before
 * the context is disposed.
 */
using System.Collections.Generic;
using Landedex.HostAgent.Data;
using System.Linq;

namespace Landedex.HostAgent.Services
{
    public class WorkerService : IWorkerService
    {
        public IList<WorkerMetadataBase> GetWorkers()
        {
            using (var dbContext = new HostAgentContext())
            {
                return dbContext.Workers.OrderBy(w => w.WorkerName).ToList();
            }
        }
    }
}
