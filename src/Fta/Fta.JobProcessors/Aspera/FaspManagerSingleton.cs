/*
 * Wraps the process-wide FASP manager behind one lock, so each start, cancel, lookup and release
 * call is serialized. This includes cancel calls made from listener callbacks and from
 * cancellation-token callbacks on other threads.
 */
using System.IO;
using System.Reflection;
using Aspera.Transfer;

namespace Fta.JobProcessors.Aspera
{
    public static class FaspManagerSingleton
    {
        private static readonly FaspManager Manager;
        private static readonly object Lock;

        /// <summary>
        /// Runs once, before first use. Automatic removal of finished sessions is turned off, so
        /// callers release each session with RemoveTransferReference. The ascp executable is
        /// expected in an Aspera folder next to this assembly.
        /// </summary>
        static FaspManagerSingleton()
        {
            Lock = new object();

            Manager = FaspManager.getInstance();

            Manager.AutoRemoveCompletedTransferReferences = false;

            // CodeBase is a file URI, so it is converted to a local path before its directory is
            // taken.
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            codeBase = new System.Uri(codeBase).LocalPath;
            var dirBase = Path.GetDirectoryName(codeBase);

            var ascpPath = Path.Combine(dirBase, "Aspera", "ascp.exe");

            Environment.setFaspScpPath(ascpPath);
        }

        public static void Destroy()
        {
            FaspManager.destroy();
        }

        public static string StartTransfer(JobOrder order)
        {
            lock (Lock)
            {
                return Manager.startTransfer(order, null);
            }
        }

        public static string StartTransfer(JobOrder order, FileTransferListener listener)
        {
            lock (Lock)
            {
                return Manager.startTransfer(order, listener);
            }
        }

        public static bool RemoveTransferReference(string sessionId)
        {
            lock (Lock)
            {
                return Manager.removeTransferReference(sessionId);
            }
        }

        public static void CancelTransfer(string jobId)
        {
            lock (Lock)
            {
                Manager.cancelTransfer(jobId);
            }
        }

        public static SessionStats GetSessionStats(string jobId)
        {
            lock (Lock)
            {
                return Manager.getSessionStats(jobId);
            }
        }
    }
}
