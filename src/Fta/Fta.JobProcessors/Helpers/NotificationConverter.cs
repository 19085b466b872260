/*
 * Builds start, progress and completion notifications from a job's first source and destination
 * locators. A progress notification carries an average transfer rate and a current rate measured
 * since the last sample. It also carries a completion percentage based on the size set by the
 * caller. The start time and last sample live on the instance, so rates and start date refer to
 * this converter's lifetime.
 */
using System;
using Advise.JobNotification;
using Fta.Jobs;
using XsquarePublication;
using System.Globalization;
using System.Linq;

namespace Fta.JobProcessors.Helpers
{
    internal class NotificationConverter
    {
        private readonly Job _job;
        private ulong _size;
        private DateTime _startTime = DateTime.UtcNow;
        private ulong _lastElapsedTime;
        private ulong _lastTransferredBytes;

        public NotificationConverter(Job job, ulong size)
        {
            _job = job;
            _size = size;
        }

        public Notification CreateRunningNotification(ulong elapsedUSec, ulong totalWrittenBytes)
        {
            var notification = new Notification(_job.JobId, EState.JobProgression);

            InitSourceFromJob(notification);
            InitDestFromJob(notification);
            InitRunningStatusFromSession(notification, elapsedUSec, totalWrittenBytes);

            return notification;
        }

        public Notification CreateCompleteNotification()
        {
            var notification = new Notification(_job.JobId, EState.JobCompleted);

            InitSourceFromJob(notification);
            InitDestFromJob(notification);

            {
                // The status code is written as both the target's and the source's exit code; only
                // the source message is truncated.
                notification.SetFirstDestValue(EJobTargetKey.ExitCode, ((int)_job.Status.InternalCode).ToString());
                notification.SetFirstDestValue(EJobTargetKey.ExtraInfo, _job.Status.ExtraInfo);
                notification.SetSourceValue(EJobKey.ExitCode, ((int)_job.Status.InternalCode).ToString());
                notification.SetSourceValue(EJobKey.MessageLobValue, Truncate(_job.Status.ExtraInfo));
                notification.SetSourceValue(EJobKey.EndDateTime, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
            }

            return notification;
        }

        /// <summary>
        /// Keeps at most 4000 characters: a 5000-character text becomes its first 3997 characters
        /// plus "...", exactly 4000.
        /// </summary>
        private string Truncate(string extraInfo)
        {
            if (extraInfo.Length <= 4000)
            {
                return extraInfo;
            }

            return extraInfo.Substring(0, 3997) + "...";
        }

        public Notification CreateStartNotification()
        {
            var notification = new Notification(_job.JobId, EState.JobStarted);

            InitSourceFromJob(notification);
            InitDestFromJob(notification);

            return notification;
        }

        /// <summary>
        /// UNC paths are reported in Windows form, e.g. \\server\share\clip.mov; anything else is
        /// reported as the full URI.
        /// </summary>
        private string UriToNotificationPath(Uri uri)
        {
            if (uri.IsUnc)
            {
                return uri.LocalPath;
            }
            return uri.AbsoluteUri;
        }

        private void InitSourceFromJob(Notification notif)
        {
            notif.SetSourceValue(EJobKey.StartDateTime, _startTime.ToString(CultureInfo.InvariantCulture));
            notif.SetSourceValue(EJobKey.Filename, UriToNotificationPath(_job.Sources[0].Locators[0].Path));
            notif.SetSourceValue(EJobKey.ProcessorName, "file");
        }

        private void InitDestFromJob(Notification notif)
        {
            var sourceUri = _job.Sources[0].Locators[0].Path;
            var locator = _job.Dests[0].Locators[0];
            // Uri append the name of the previous uri to the current one, so we need to use UriBuilder to keep the host
            var builder = new UriBuilder(new Uri(locator.Path, locator.IsFolder ? sourceUri.Segments.Last() : ""));
            if (!string.IsNullOrEmpty(builder.Password))
            {
                // XSQUARE-4155 : hide password
                builder.Password = "***";
            }
            notif.SetSourceValue(EJobKey.NbTargets, "1");
            notif.SetFirstDestValue(EJobTargetKey.Filename, UriToNotificationPath(builder.Uri));
            notif.SetFirstDestValue(EJobTargetKey.CreateDirectory, "false");
            notif.SetFirstDestValue(EJobTargetKey.Status, notif.Status.ToString());
        }

        private void InitRunningStatusFromSession(Notification notif, ulong elapsedUSec, ulong totalWrittenBytes)
        {
            if (elapsedUSec != 0)
            {
                // Average rate in KiB per second over the whole job: 2,048,000 bytes after
                // 1,000,000 µs gives 2000.00. It is skipped at zero elapsed time, which avoids
                // dividing by zero.
                var s = String.Format(CultureInfo.InvariantCulture, "{0:0.00}", ((double) totalWrittenBytes*1000000)/1024/elapsedUSec);
                notif.SetSourceValue(EJobKey.ElapsedTransferrateOutput, s);
            }
            // The current rate is refreshed only once more than 3000 µs and more than 10 bytes
            // have passed since the last sample, and it measures just that interval.
            if (_lastElapsedTime + 3000 < elapsedUSec && _lastTransferredBytes + 10 < totalWrittenBytes)
            {
                var bytesDiff = (totalWrittenBytes - _lastTransferredBytes)/1024d;
                var usecDiff = elapsedUSec - _lastElapsedTime;

                var s = String.Format(CultureInfo.InvariantCulture, "{0:0.00}", (bytesDiff*1000000)/usecDiff);
                notif.SetSourceValue(EJobKey.CurrentTransfertRate, s);

                _lastTransferredBytes = totalWrittenBytes;
                _lastElapsedTime = elapsedUSec;
            }

            if (_size != 0)
            {
                // Integer percentage capped at 100, e.g. 500 of 1000 bytes gives 50; a zero size
                // leaves completion out.
                var progress = Math.Min(totalWrittenBytes*100/_size, 100).ToString();
                notif.SetSourceValue(EJobKey.TransferCompletion, progress);
                notif.SetFirstDestValue(EJobTargetKey.TargetCompletion, progress);
            }
        }

        public void SetSize(ulong size)
        {
            _size = size;
        }
    }
}
