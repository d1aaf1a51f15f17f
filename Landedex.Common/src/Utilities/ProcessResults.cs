using System;

namespace Landedex.Utilities
{
    /// <summary>
    /// What a finished process left behind: its exit code and everything it wrote to each stream.
    /// </summary>
    public sealed class ProcessResults : IDisposable
    {
        public int ExitCode { get; set; }

        public string StandardOutput { get; set; }

        public string StandardError { get; set; }

        public void Dispose()
        {
        }
    }
}
