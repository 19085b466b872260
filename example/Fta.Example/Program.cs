/*
 * Runs one file transfer from the command line and reports its status. Leading "--" options are
 * moved into a new Job with one Source and one Dest. The next argument is the destination and the
 * rest are sources; each becomes a locator. A JobProcessorFactory builds a processor whose
 * notifications are printed to the console. The processor then runs with Ctrl+C wired to a
 * cancellation token. The exit code is 0 for a NoError status, 1 for any other status or a refused
 * job, and 2 for bad arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Advise.JobNotification;
using Fta.Errors;
using Fta.JobProcessors;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;
using XsquarePublication;

namespace Fta.Example
{
    /// <summary>
    /// Runs one transfer job:
    /// Fta.Example [--move] [--deps] [--companion] [--collision Abort|Skip|Overwrite] [--on-error Abort|AbortTransfer] DESTINATION SOURCE...
    /// </summary>
    public static class Program
    {
        private class ConsoleNotificationSender : INotificationSender
        {
            public int RecommendedFrequency
            {
                get { return 1; }
            }

            public void Send(Notification notification)
            {
                Console.WriteLine(notification);
            }
        }

        public static int Main(string[] args)
        {
            var job = new Job { JobId = Guid.NewGuid().ToString() };
            var source = new Source();
            var dest = new Dest();
            var paths = args.ToList();
            // i is never incremented: each option is removed at index i, so the next argument
            // moves into that slot. Option values are removed the same way. For example, with
            // ["--collision","skip","out/","a.txt"], "skip" is parsed case-insensitively to Skip
            // and removed, and the loop stops at "out/".
            for (var i = 0; i < paths.Count && paths[i].StartsWith("--"); )
            {
                var option = paths[i];
                paths.RemoveAt(i);
                if (option == "--move")
                {
                    job.Operation = Operation.Move;
                }
                else if (option == "--deps")
                {
                    source.WithDependencies = true;
                }
                else if (option == "--companion")
                {
                    source.WithCompagnion = true;
                }
                else if (option == "--collision" && paths.Count > i)
                {
                    dest.CollisionPolicy = Enum.Parse<Dest.ECollisionPolicy>(paths[i], true);
                    paths.RemoveAt(i);
                }
                else if (option == "--on-error" && paths.Count > i)
                {
                    dest.FileErrorPolicy = Enum.Parse<Dest.EFileErrorPolicy>(paths[i], true);
                    paths.RemoveAt(i);
                }
                else
                {
                    Console.Error.WriteLine("Unknown option " + option);
                    return 2;
                }
            }
            // At least a destination and one source must remain after the options.
            if (paths.Count < 2)
            {
                Console.Error.WriteLine("Usage: Fta.Example [--move] [--deps] [--companion] [--collision Abort|Skip|Overwrite] [--on-error Abort|AbortTransfer] DESTINATION SOURCE...");
                return 2;
            }

            var remote = paths[0].StartsWith("fasp://", StringComparison.OrdinalIgnoreCase);
            var destUri = remote ? new Uri(paths[0]) : new Uri(Path.GetFullPath(paths[0]));
            // A trailing separator marks the destination as a folder: "out/" is a folder, "out" is
            // a file target.
            var destIsFolder = destUri.AbsolutePath.EndsWith("/");
            dest.Locators = new[] { remote ? new AsperaLocator(destUri, destIsFolder) : (ILocator)new FileLocator(destUri, destIsFolder) };
            // Sources are always local. The folder flag for each source comes from
            // Directory.Exists on the argument as typed.
            source.Locators = paths.Skip(1).Select(p => (ILocator)new FileLocator(new Uri(Path.GetFullPath(p)), Directory.Exists(p))).ToArray();
            job.Sources = new[] { source };
            job.Dests = new[] { dest };

            IJobProcessor processor;
            try
            {
                processor = new JobProcessorFactory().CreateJobProcessor(job, new JobNotificationManager(new ConsoleNotificationSender()));
            }
            catch (Exception e) when (e is ArgumentException || e is NotImplementedException)
            {
                Console.WriteLine("refused: " + e.Message);
                return 1;
            }

            using (var cancellation = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Setting Cancel keeps the process from ending on Ctrl+C, so Process can
                    // observe the token and the final status is still printed.
                    e.Cancel = true;
                    cancellation.Cancel();
                };
                processor.Process(cancellation.Token);
            }
            Console.WriteLine("status: " + job.Status.InternalCode + " " + job.Status.ExtraInfo);
            return job.Status.InternalCode == XStatusCode.NoError ? 0 : 1;
        }
    }
}
