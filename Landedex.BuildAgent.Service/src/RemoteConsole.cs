/*
 * Turns console writes into numbered, coloured records with secret values filtered out, and ships
 * them to the server in batches through two background loops. Write filters the text and hands it
 * to WriteChunked, which splits it into pieces of at most 5,000 characters. WriteInternal then
 * queues each piece as a command under a semaphore. FlushBuffer moves all queued commands into one
 * batch, either when the estimated size passes the threshold or every 100 ms from ThrottleBuffer.
 * SendBatch pushes batches to the hub every 200 ms, and QueueDrained lets a caller wait until the
 * sender has emptied the batch queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildAgent.Utilities;
using Landedex.BuildAgent.Models;
using Landedex.RemoteConsole;

namespace Landedex.BuildAgent.Service
{
    public class RemoteConsole : IRemoteConsole
    {
        /// <summary>
        /// Running size estimate of the commands queued since the last size-triggered flush; it is
        /// reset to zero when it reaches THROTTLE_SIZE_BYTES.
        /// </summary>
        private int bufferedSize;

        /// <summary>
        /// Set by QueueDrained, then completed and cleared by SendBatch after a pass that empties
        /// the batch queue.
        /// </summary>
        private TaskCompletionSource<bool> sendComplete;
        /// <summary>
        /// Sequence number given to each command, increasing over the object's lifetime.
        /// </summary>
        private int recordIndex;
        /// <summary>
        /// Time of the first queued write; each command's Dt is the time elapsed since then.
        /// </summary>
        private DateTime? timestamp;

        private IBuildContextService _contextService;
        /// <summary>
        /// These are resolved on first use, so the client and the build context only have to exist
        /// by the first write or send, not at construction.
        /// </summary>
        private readonly Lazy<ISignalrClient> _signalrClient;
        private readonly Lazy<string> _jobId;
        private readonly Lazy<SecretsFilter> _secretsFilter;
        private ConsoleColor? _lastForegroundColor;
        private ConsoleColor? _lastBackgroundColor;

        private ISignalrClient SignalrClient => _signalrClient.Value;

        private string JobId =>_jobId.Value;

        private SecretsFilter SecretValues => _secretsFilter.Value;

        private SemaphoreSlim _bufferSemaphore = new SemaphoreSlim(1);
        private readonly int COMMAND_JSON_OVERHEAD = 100;
        private readonly int THROTTLE_TIME_MS = 100;
        private readonly int SENDING_INTERVAL_MS = 200;
        private readonly int THROTTLE_SIZE_BYTES = 5000;
        private ConcurrentQueue<JobWriteConsoleCommand> bufferedCommands = new ConcurrentQueue<JobWriteConsoleCommand>();
        private ConcurrentQueue<JobWriteConsoleEventArgs> bufferedBatches = new ConcurrentQueue<JobWriteConsoleEventArgs>();

        private CancellationToken _cancellationToken = CancellationToken.None;

        public RemoteConsole(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
            _jobId = new Lazy<string>(() => _contextService.GetBuildContext().JobId);
            // The secret list holds the non-empty values of environment variables flagged as
            // encrypted in the job configuration.
            _secretsFilter = new Lazy<SecretsFilter>(() =>
            {
                return new SecretsFilter(_contextService.GetBuildContext().JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.IsEncrypted).Select(v => ((StringValue)v.Value).Value).Where(v => !string.IsNullOrEmpty(v)).ToList());
            });

            // Both loops run for the object's lifetime, since the token they check is always
            // CancellationToken.None.
            Task.Factory.StartNew(() => ThrottleBuffer(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Factory.StartNew(() => SendBatch(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Write(string value)
        {
            this.Write(value, null, null);
        }

        public void WriteLine(string value)
        {
            this.Write(value + Environment.NewLine, null, null);
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            this.Write(value + Environment.NewLine, foregroundColor, backgroundColor);
        }

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // On a colour change or an empty value, any non-empty result Filter gives for an empty
            // input is written with the previous colours, before the new colours are recorded.
            if (foregroundColor != _lastForegroundColor || backgroundColor != _lastBackgroundColor || string.IsNullOrEmpty(value))
            {
                var filtered = SecretValues.Filter("");
                if (!string.IsNullOrEmpty(filtered))
                {
                    WriteChunked(filtered, _lastForegroundColor, _lastBackgroundColor);
                }
            }

            if (!(string.IsNullOrEmpty(value)))
            {
                // apply filter to hide out environment variables user saved as encrypted
                var filtered = SecretValues.Filter(value);
                if (filtered != null)
                {
                    WriteChunked(filtered, foregroundColor, backgroundColor);
                }
            }

            // Remembered so that the next call can detect a colour change.
            _lastForegroundColor = foregroundColor;
            _lastBackgroundColor = backgroundColor;
        }

        public void WriteChunked(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // Splits long text so that no single command exceeds 5,000 characters. For example,
            // 12,000 characters become pieces of 5,000, 5,000 and 2,000, and the loop stops at the
            // first piece shorter than the limit. A length that is an exact multiple ends with an
            // empty piece, which WriteInternal drops.
            if (value.Length > THROTTLE_SIZE_BYTES)
            {
                int index = 0;
                int size = 0;
                do
                {
                    size = value.Length - index;
                    if (size > THROTTLE_SIZE_BYTES)
                        size = THROTTLE_SIZE_BYTES;

                    WriteInternal(value.Substring(index, size), foregroundColor, backgroundColor);

                    index += THROTTLE_SIZE_BYTES;
                }
                while (size == THROTTLE_SIZE_BYTES);

                return;
            }

            WriteInternal(value, foregroundColor, backgroundColor);
        }

        private void WriteInternal(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // Empty pieces produce no command and do not start the timestamp.
            if (value == "")
                return;            

            // Colours are sent as their integer enum values, or as null to leave them unset.
            int? fgIndex = null;
            if (foregroundColor != null)
            {
                fgIndex = (int)foregroundColor;
            }

            int? bgIndex = null;
            if (backgroundColor != null)
            {
                bgIndex = (int)backgroundColor;
            }

            if (timestamp == null)
            {
                timestamp = DateTime.UtcNow;
            }

            // The semaphore is shared with ThrottleBuffer, so a timed flush never interleaves with
            // the enqueue and size update; waiting more than one second throws.
            if (_bufferSemaphore.Wait(1000))
            {
                // Dt shows the hours, minutes and seconds parts of the elapsed time; for example,
                // 75 seconds after the first write gives "00:01:15".
                bufferedCommands.Enqueue(new JobWriteConsoleCommand
                {
                    I = recordIndex++,
                    T = value,
                    Fg = fgIndex,
                    Bg = bgIndex,
                    Dt = (DateTime.UtcNow - timestamp.Value).ToString("hh\\:mm\\:ss")
                });

                // Each command adds its text length plus a fixed 100 for its JSON wrapping. For
                // example, a single 4,900-character piece reaches 5,000 on its own and flushes at
                // once.
                bufferedSize += value.Length + COMMAND_JSON_OVERHEAD;
                if (bufferedSize >= THROTTLE_SIZE_BYTES)
                {
                    bufferedSize = 0;
                    FlushBuffer();
                }
                    

                _bufferSemaphore.Release();
            }
            else
            {
                throw new Exception("Timeout waiting to write command into the buffer");
            }
        }

        private async Task ThrottleBuffer()
        {
            // Flushes whatever is queued every 100 ms, so small writes are sent even when the size
            // threshold is never reached.
            while (!_cancellationToken.IsCancellationRequested)
            {
                if (_bufferSemaphore.Wait(1000))
                {
                    FlushBuffer();
                    _bufferSemaphore.Release();
                }
                else
                {
                    throw new Exception("Timeout waiting to flush commands buffer");
                }
                
                await Task.Delay(THROTTLE_TIME_MS);
            }
        }

        private void FlushBuffer()
        {
            List<JobWriteConsoleCommand> commands = new List<JobWriteConsoleCommand>();
            JobWriteConsoleCommand entry;

            // The loop is bounded by the count taken at the start, so commands enqueued during the
            // flush wait for the next one.
            for (int i = this.bufferedCommands.Count; i > 0 && this.bufferedCommands.TryDequeue(out entry); i--)
                commands.Add(entry);

            if (commands.Count > 0)
            {
                // Each batch carries the job id, which resolves the lazy job id on the first
                // flush.
                this.bufferedBatches.Enqueue(new JobWriteConsoleEventArgs { JobId = JobId, Commands = commands });
            }
        }

        private async Task SendBatch()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                JobWriteConsoleEventArgs entry;
                // Drains all batches in order; a batch whose hub call fails is traced and not
                // queued again.
                while (this.bufferedBatches.TryDequeue(out entry))
                {
                    try
                    {
                        await this.SignalrClient.ConsoleWrite(this.JobId, entry).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Error calling ConsoleWrite hub method: {0}", e);
                    }
                }
                
                // Completed after a pass that left the batch queue empty, which releases a
                // QueueDrained waiter.
                if (sendComplete != null && this.bufferedBatches.IsEmpty)
                {
                    sendComplete.SetResult(true);
                    sendComplete = null;
                }

                await Task.Delay(SENDING_INTERVAL_MS);
            }
        }

        public Task QueueDrained()
        {
            // Moves the queued commands into a batch first, so the waiter covers every write made
            // before this call. The semaphore keeps a timed flush from running at the same time.
            _bufferSemaphore.Wait();
            FlushBuffer();
            _bufferSemaphore.Release();
            sendComplete = new TaskCompletionSource<bool>();
            return sendComplete.Task;
        }
    }
}
