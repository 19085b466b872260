using Advise.JobNotification;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;
using XsquarePublication;

namespace Fta.JobProcessors.Tests
{
    public class RecordingSender : INotificationSender
    {
        public readonly List<Notification> Sent = new List<Notification>();

        public int RecommendedFrequency { get; set; } = 3600;

        public void Send(Notification notification)
        {
            Sent.Add(notification);
        }
    }

    /// <summary>Builds jobs on files of a temporary folder and runs them as a caller does.</summary>
    public abstract class JobTestBase : IDisposable
    {
        protected readonly string Dir = Directory.CreateTempSubdirectory("fta-").FullName;
        protected readonly RecordingSender Sender = new RecordingSender();

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected string Write(string name, string content = "content")
        {
            var path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected string Local(string name)
        {
            return Path.Combine(Dir, name);
        }

        protected string Remote(string name = "remote/")
        {
            return "fasp://user:secret@localhost" + Path.Combine(Dir, name);
        }

        protected static ILocator Locator(string path)
        {
            var uri = new Uri(path);
            var isFolder = uri.AbsolutePath.EndsWith("/") || Directory.Exists(path);
            return uri.Scheme == "fasp" ? new AsperaLocator(uri, isFolder) : new FileLocator(uri, isFolder);
        }

        protected static Job MakeJob(string dest, params string[] sources)
        {
            return new Job
            {
                JobId = "job",
                Sources = new[] { new Source { Locators = sources.Select(Locator).ToArray() } },
                Dests = new[] { new Dest { Locators = new[] { Locator(dest) } } }
            };
        }

        protected IJobProcessor Create(Job job)
        {
            return new JobProcessorFactory().CreateJobProcessor(job, new JobNotificationManager(Sender));
        }

        protected Job Run(Job job, CancellationToken token = default)
        {
            Create(job).Process(token);
            return job;
        }
    }
}
