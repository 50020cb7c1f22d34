/*
 * Blocks the calling thread for 80 seconds, then raises OnWorkerComplete with a fixed success
 * message for any subscriber.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace EMSServiceInstallation
{
    class clsProgressBar
    {
        public delegate void OnWorkerMethodCompleteDelegate(string message);
        public event OnWorkerMethodCompleteDelegate OnWorkerComplete;
        public void WorkerMethod()
        {
            // The delay is in milliseconds, so 80000 is 80 seconds.
            Thread.Sleep(80000);
            OnWorkerComplete("The installation completed successfully");
        }
    }
}
