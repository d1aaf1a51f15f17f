using System.Collections.Generic;

namespace Landedex.RemoteConsole
{
    /// <summary>
    /// A batch of console output of one job.
    /// </summary>
    public class JobWriteConsoleEventArgs
    {
        public string JobId { get; set; }

        public List<JobWriteConsoleCommand> Commands { get; set; }
    }

    /// <summary>
    /// One piece of console text: I orders the pieces, Fg and Bg are ConsoleColor values (null
    /// keeps the colour), Dt is the time since the job's first output, as "hh:mm:ss".
    /// </summary>
    public class JobWriteConsoleCommand
    {
        public int I { get; set; }

        public string T { get; set; }

        public int? Fg { get; set; }

        public int? Bg { get; set; }

        public string Dt { get; set; }
    }
}
