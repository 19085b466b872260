using Fta.Jobs;
using XsquarePublication;

namespace Fta.JobProcessors.Helpers
{
    internal class NotificationSender
    {
        private readonly IJobNotificationManager _handler;
        private readonly NotificationConverter _converter;

        public NotificationSender(IJobNotificationManager handler, Job job)
        {
            _handler = handler;
            _converter = new NotificationConverter(job, 1000);
        }

        public void UpdateRunningStatus(ulong elapsedUSec, ulong totalWrittenBytes)
        {
            Notification notif = _converter.CreateRunningNotification(elapsedUSec, totalWrittenBytes);
            _handler.AddNotification(notif);
        }

        public void CompleteJob()
        {
            Notification notif = _converter.CreateCompleteNotification();
            _handler.AddNotification(notif);
        }

        public void StartJob()
        {
            Notification notif = _converter.CreateStartNotification();
            _handler.AddNotification(notif);
        }

        public void SetFilesSize(ulong size)
        {
            _converter.SetSize(size);
        }
    }
}
