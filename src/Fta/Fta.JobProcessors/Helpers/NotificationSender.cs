/*
 * Sends start, progress and completion notifications for one job through a notification manager.
 * It uses a converter that keeps the job's timing and size state; the converter's initial size of
 * 1000 applies until SetFilesSize replaces it.
 */
using Fta.Jobs;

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
            _handler.AddNotification(_converter.CreateRunningNotification(elapsedUSec, totalWrittenBytes));
        }

        public void CompleteJob()
        {
            _handler.AddNotification(_converter.CreateCompleteNotification());
        }

        public void StartJob()
        {
            _handler.AddNotification(_converter.CreateStartNotification());
        }

        public void SetFilesSize(ulong size)
        {
            _converter.SetSize(size);
        }
    }
}
