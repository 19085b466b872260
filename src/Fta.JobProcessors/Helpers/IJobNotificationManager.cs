using XsquarePublication;

namespace Fta.JobProcessors.Helpers
{
    public interface IJobNotificationManager
    {
        void AddNotification(Notification notif);
    }
}
