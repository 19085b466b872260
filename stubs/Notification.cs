// Stand-in for the XsquarePublication and Advise.JobNotification libraries: the job notification
// with its keyed source and first-destination values, and the sender interface that the caller implements.
using System.Collections.Generic;
using System.Linq;
using Advise.JobNotification;

namespace Advise.JobNotification
{
    public enum EState
    {
        JobStarted,
        JobProgression,
        JobCompleted
    }

    public enum EJobKey
    {
        StartDateTime,
        EndDateTime,
        Filename,
        ProcessorName,
        NbTargets,
        ExitCode,
        MessageLobValue,
        ElapsedTransferrateOutput,
        CurrentTransfertRate,
        TransferCompletion
    }

    public enum EJobTargetKey
    {
        Filename,
        CreateDirectory,
        Status,
        ExitCode,
        ExtraInfo,
        TargetCompletion
    }

    public interface INotificationSender
    {
        /// <summary>Seconds to wait between two progress notifications.</summary>
        int RecommendedFrequency { get; }

        void Send(XsquarePublication.Notification notification);
    }
}

namespace XsquarePublication
{
    public class Notification
    {
        private readonly string _jobId;
        private readonly Dictionary<EJobKey, string> _sourceValues = new Dictionary<EJobKey, string>();
        private readonly Dictionary<EJobTargetKey, string> _firstDestValues = new Dictionary<EJobTargetKey, string>();

        public Notification(string jobId, EState status)
        {
            _jobId = jobId;
            Status = status;
        }

        public EState Status { get; private set; }

        public void SetSourceValue(EJobKey key, string value)
        {
            _sourceValues[key] = value;
        }

        public void SetFirstDestValue(EJobTargetKey key, string value)
        {
            _firstDestValues[key] = value;
        }

        /// <summary>Takes from other each value that this notification has not set.</summary>
        public void ReadFrom(Notification other)
        {
            foreach (var kvp in other._sourceValues)
            {
                _sourceValues.TryAdd(kvp.Key, kvp.Value);
            }
            foreach (var kvp in other._firstDestValues)
            {
                _firstDestValues.TryAdd(kvp.Key, kvp.Value);
            }
        }

        public override string ToString()
        {
            return Status + " job " + _jobId + " source: " + string.Join(", ", _sourceValues.Select(kvp => kvp.Key + "=" + OneLine(kvp.Value)))
                + " dest: " + string.Join(", ", _firstDestValues.Select(kvp => kvp.Key + "=" + OneLine(kvp.Value)));
        }

        private static string OneLine(string value)
        {
            return (value ?? "").Trim().Replace("\r", "").Replace('\n', ' ');
        }
    }
}
