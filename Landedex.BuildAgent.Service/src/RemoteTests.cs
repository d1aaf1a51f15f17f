/*
 * Collects test additions and updates, serialises each one as a named log event, and sends them to
 * the server in batches through two background loops. AddTests and UpdateTests map requests into
 * test models with trimmed text and build-relative file names. SendEventInternal queues the JSON
 * under a lock and flushes once the queued text reaches 50,000 characters. ThrottleBuffer also
 * flushes every 500 ms, and SendBatch pushes batches every second, completing the QueueDrained
 * task once both queues are empty.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildAgent.Api;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class RemoteTests : IRemoteTests
    {
        /// <summary>
        /// Characters of serialized JSON queued since the last size-triggered flush.
        /// </summary>
        private int bufferedSize;
        /// <summary>
        /// Created once by QueueDrained and completed by SendBatch; after it completes, later
        /// QueueDrained calls return the same finished task.
        /// </summary>
        private TaskCompletionSource<bool> sendComplete;

        private IBuildContextService _contextService;
        private readonly Lazy<ISignalrClient> _signalrClient;
        private readonly Lazy<string> _jobId;

        private ISignalrClient SignalrClient => _signalrClient.Value;

        private string JobId => _jobId.Value;

        private readonly int THROTTLE_TIME_MS = 500;
        private readonly int SENDING_INTERVAL_MS = 1000;
        private readonly int THROTTLE_SIZE_BYTES = 50000;
        private object _bufferLock = new object();
        private ConcurrentQueue<string> bufferedCommands = new ConcurrentQueue<string>();
        private ConcurrentQueue<string[]> bufferedBatches = new ConcurrentQueue<string[]>();

        private CancellationToken _cancellationToken = CancellationToken.None;

        public RemoteTests(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
            _jobId = new Lazy<string>(() => _contextService.GetBuildContext().JobId);

            // Both loops run for the object's lifetime, because the token they check is always
            // CancellationToken.None.
            Task.Run(() => ThrottleBuffer());
            Task.Run(() => SendBatch());
        }

        public void AddTests(string jobId, AddTestRequest[] tests)
        {
            // Each test's Created is stamped with the agent's UTC time at mapping, and its long
            // text fields are capped by TrimValue.
            SendEventInternal("testsAdded", new AddBuildJobTestBatchRequest
            {
                JobId = jobId,
                Tests = tests
                    .Select(t => new BuildJobTestModel
                    {
                        Name = t.TestName,
                        Framework = t.TestFramework,
                        FileName = GetRelativeFileName(t.FileName),
                        Outcome = t.Outcome?.Camelize(),
                        StdOut = TrimValue(t.StdOut),
                        StdErr = TrimValue(t.StdErr),
                        ErrorMessage = TrimValue(t.ErrorMessage),
                        ErrorStackTrace = TrimValue(t.ErrorStackTrace),
                        Duration = t.DurationMilliseconds,
                        Created = DateTime.UtcNow
                    })
                    .ToList()
            });
        }

        public void UpdateTests(string jobId, UpdateTestRequest[] tests)
        {
            // Uses the same mapping as AddTests but is sent under the "testsUpdated" event name.
            SendEventInternal("testsUpdated", new UpdateBuildJobTestBatchRequest
            {
                JobId = jobId,
                Tests = tests
                    .Select(t => new BuildJobTestModel
                    {
                        Name = t.TestName,
                        Framework = t.TestFramework,
                        FileName = GetRelativeFileName(t.FileName),
                        Outcome = t.Outcome?.Camelize(),
                        StdOut = TrimValue(t.StdOut),
                        StdErr = TrimValue(t.StdErr),
                        ErrorMessage = TrimValue(t.ErrorMessage),
                        ErrorStackTrace = TrimValue(t.ErrorStackTrace),
                        Duration = t.DurationMilliseconds,
                        Created = DateTime.UtcNow
                    })
                    .ToList()
            });
        }

        private void SendEventInternal(string eventName, object eventData)
        {
            // The lock keeps the enqueue and the size count in step when several callers add tests
            // at once.
            lock (_bufferLock)
            {
                var serialized = JsonUtility.Serialize(new BuildJobLogEventModel
                {
                    EventName = eventName,
                    EventData = eventData
                });

                bufferedCommands.Enqueue(serialized);

                // Size is counted as serialized JSON length. For example, queued events of 30,000
                // and 25,000 characters reach 55,000 and are flushed together as one batch.
                bufferedSize += serialized.Length;

                if (bufferedSize >= THROTTLE_SIZE_BYTES)
                {
                    bufferedSize = 0;
                    FlushBuffer();
                }
            }
        }

        private async Task ThrottleBuffer()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                // Flushes on a timer, so small sets of events are sent without reaching the size
                // threshold.
                FlushBuffer();
                await Task.Delay(THROTTLE_TIME_MS);
            }
        }

        private void FlushBuffer()
        {
            List<string> logEntries = new List<string>();
            string entry;

            // Bounded by the count at the start, so events added during the flush wait for the
            // next one.
            for (int i = this.bufferedCommands.Count; i > 0 && this.bufferedCommands.TryDequeue(out entry); i--)
            {
                logEntries.Add(entry);
            }

            if (logEntries.Count > 0)
            {
                this.bufferedBatches.Enqueue(logEntries.ToArray());
            }
        }

        private async Task SendBatch()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                string[] entry;

                // A batch whose hub call fails is written to the console and not queued again.
                while (this.bufferedBatches.TryDequeue(out entry))
                {
                    try
                    {
                        await this.SignalrClient.PushLogEventsBatch(JobId, entry);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error calling PushLogEventsBatch hub method: {0}", e);
                    }
                }

                //all done
                if(this.bufferedCommands.Count == 0 && this.bufferedBatches.Count == 0 && sendComplete != null && !sendComplete.Task.IsCompleted)
                {
                    // Completes only when nothing is left in either queue, so events still waiting
                    // for a flush hold the waiter back.
                    sendComplete.SetResult(true);
                }

                await Task.Delay(SENDING_INTERVAL_MS);
            }
        }

        public Task QueueDrained()
        {
            // Flushes first, so events queued before this call are already in a batch for the
            // sender.
            FlushBuffer();

            if(sendComplete == null || sendComplete.Task.IsCompleted)
                sendComplete = new TaskCompletionSource<bool>();

            return sendComplete.Task;
        }

        private string TrimValue(string str)
        {
            // Caps text at 4,096 characters. For example, a 10,000-character StdOut keeps its
            // first 4,096, and null stays null.
            const int TRIM_VALUE_LENGTH = 4096;

            if (str == null)
                return null;

            if (str.Length <= TRIM_VALUE_LENGTH)
                return str;

            return str.Substring(0, TRIM_VALUE_LENGTH);
        }

        private string GetRelativeFileName(string fileName)
        {
            // Paths are made relative to the build folder of the current build context.
            if (fileName != null)
                return FileSystemUtility.GetRelativePath(_contextService.GetBuildContext().BuildFolder, fileName);

            return null;
        }
    }
}
