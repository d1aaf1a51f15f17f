/*
 * Exception whose message is prlctl's trimmed standard error text.
 */
using System;

namespace Landedex.BuildWorkers.Parallels
{
    public class PrlctlUtilityException : Exception
    {
        public PrlctlUtilityException(string message)
            : base(message)
        {
        }
    }
}
