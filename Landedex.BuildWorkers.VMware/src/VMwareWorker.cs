/*
 * A static facade for controlling VMware build machines, passing each call on to VmRunUtility,
 * which runs the vmrun command-line tool. It keeps no state. Each call names the machine by its
 * vmPath, so a caller can take a machine through linked clone, start, readiness check, job
 * handoff, stop and delete by passing the same path. The readiness check and the job handoff work
 * through guest variables that are read and written on the running machine.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildWorkers.VMware
{
    public class VMwareWorker
    {
        public static Task CreateVirtualMachine(string imagePath, string snapshotName, string vmPath, string vmName, CancellationToken cancellationToken)
        {
            return VmRunUtility.CreateLinkedClone(imagePath, snapshotName, vmPath, vmName, cancellationToken);
        }

        public static Task StartVirtualMachine(string vmPath, bool displayUI, CancellationToken cancellationToken)
        {
            return VmRunUtility.StartVm(vmPath, displayUI, cancellationToken);
        }

        public static Task StopVirtualMachine(string vmPath, CancellationToken cancellationToken)
        {
            return VmRunUtility.StopVm(vmPath, cancellationToken);
        }

        public static async Task<bool> IsVirtualMachineStarted(string vmPath, CancellationToken cancellationToken)
        {
            
            try
            {
                var workerStarted = await VmRunUtility.ReadVariable(vmPath, "workerstarted", cancellationToken);
                // Only the exact text "true" counts as started, after ReadVariable trims it. Any
                // failure, including a nonzero vmrun exit, is caught above and returns false, so
                // polling never throws.
                return workerStarted == "true";
            } 
            catch (Exception) 
            {
                return false;
            }
        }

        public static async Task SendJobToVirtualMachine(string vmPath, string landedexUrl, string workerId, CancellationToken cancellationToken)
        {
            // The two variables are written one after the other. If the first write fails, the
            // second is never attempted.
            await VmRunUtility.WriteVariable(vmPath, "landedexUrl", landedexUrl, cancellationToken);
            await VmRunUtility.WriteVariable(vmPath, "workerId", workerId, cancellationToken);
        }

        public static Task DeleteVirtualMachine(string vmPath, CancellationToken cancellationToken)
        {
            return VmRunUtility.DeleteVm(vmPath, cancellationToken);
        }
    }
}
