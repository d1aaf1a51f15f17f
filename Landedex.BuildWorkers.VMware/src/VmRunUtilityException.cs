/*
 * Carries the trimmed standard error of a vmrun run that exited nonzero.
 */
using System;

namespace Landedex.BuildWorkers.VMware
{
    public class VmRunUtilityException : Exception
    {
        public VmRunUtilityException(string message) : base(message)
        {
        }
    }
}
