/*
 * Defines how notifications are handed over, plus a manager that merges each notification with the
 * previous one and throttles progress updates. Each notification is merged and remembered. A
 * JobProgression notification is sent only when enough time has passed since the last send, while
 * the first notification and any other state are sent at once.
 */
using System;
using Advise.JobNotification;
using XsquarePublication;

namespace Fta.JobProcessors.Helpers
{
    public interface IJobNotificationManager
    {
        void AddNotification(Notification notif);
    }

    /// <summary>
    /// Its AddNotification does nothing.
    /// </summary>
    internal abstract class JobNotificationManagerContract : IJobNotificationManager
    {
        public void AddNotification(Notification notif)
        {
        }
    }

    public class JobNotificationManager : IJobNotificationManager
    {
        private DateTime _lastPostTime;
        private Notification _lastPostedNotification;
        private readonly object _lock = new object();
        private readonly INotificationSender _sender;

        public JobNotificationManager(INotificationSender sender)
        {
            _sender = sender;
        }

        public void AddNotification(Notification notif)
        {
            lock (_lock)
            {
                MergeNotification(notif);
                
                // The notification is remembered even when it is not sent, so the next one is
                // merged with it.
                if (CanBeSend(notif))
                {
                    _sender.Send(notif);
                    _lastPostTime = DateTime.Now;
                }

                _lastPostedNotification = notif;
            }
        }

        private void MergeNotification(Notification notif)
        {
            if (_lastPostedNotification != null)
            {
                notif.ReadFrom(_lastPostedNotification);
            }
        }

        private bool CanBeSend(Notification notif)
        {
            if (_lastPostedNotification == null)
            {
                return true;
            }

            if (notif.Status != EState.JobProgression)
            {
                return true;
            }

            // RecommendedFrequency is compared in seconds, e.g. a value of 5 lets a progress
            // update through only if more than 5 seconds have passed since the last send.
            if ((DateTime.Now - _lastPostTime).TotalSeconds > _sender.RecommendedFrequency)
            {
                return true;
            }
            return false;
        }
    }
}
