/*
 * Receives Aspera session callbacks for one order and forwards cumulative progress to the
 * notification sender. It records per-file and session errors, plus files skipped because they
 * already exist. The processor starts a session with this listener, blocks in WaitFinished until a
 * callback reports the session done or aborted, and then reads the collected status. Depending on
 * the error handling chosen, some events cancel the session through the shared FASP manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aspera.Transfer;
using Fta.JobProcessors.Helpers;
using ProjectBase.Logging;

namespace Fta.JobProcessors.Aspera
{
    internal class AsperaTransferListener : FileTransferListener
    {
        /// <summary>
        /// IgnoreAll leaves per-file errors alone. IgnoreCollision cancels on file errors but not
        /// on existing-file skips. Abort cancels on both.
        /// </summary>
        public enum ErrorHandling
        {
            IgnoreAll,
            IgnoreCollision,
            Abort
        }

        private static readonly ProjectBase.Tools.Logging.Wrapper.ILogger Log = LoggerHelper.LoggerFactory.GetLogger(typeof(AsperaJobProcessor));
        private readonly NotificationSender _notificationSender;
        private readonly ErrorHandling _errorHandling;
        /// <summary>
        /// Bytes and duration of earlier orders, added to this session's figures so that progress
        /// is reported for the job as a whole.
        /// </summary>
        private readonly ulong _transferredBytes;
        private readonly ulong _duration;

        /// <summary>
        /// Errors is keyed by file name, by "*" for session-wide errors, or by "unhandled" for
        /// exceptions raised while handling a callback.
        /// </summary>
        public class TransferStatus
        {
            public ulong duration;

            public ulong writtenBytes;

            public readonly Dictionary<string, string> Errors = new Dictionary<string, string>();

            public readonly List<string> NotTransferredFiles = new List<string>();
        }

        /// <summary>
        /// Starts unset and is set once a callback reports STATE_DONE or STATE_ABORTED.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private readonly TransferStatus _status = new TransferStatus();

        public AsperaTransferListener(NotificationSender notificationSender, ErrorHandling errorHandling, ulong initialTime, ulong initialBytes)
        {
            _errorHandling = errorHandling;
            _notificationSender = notificationSender;
            _duration = initialTime;
            _transferredBytes = initialBytes;
        }

        public void WaitFinished()
        {
            _resetEvent.WaitOne();
        }

        public TransferStatus GetStatus()
        {
            return _status;
        }

        /// <summary>
        /// A callback without session stats is ignored and cannot release the wait. An exception
        /// raised while handling a callback is kept once under the "unhandled" key, so the
        /// processor sees it as an error, and the final-state check still runs afterwards.
        /// </summary>
        public void fileSessionEvent(TransferEvent asperaEvent, SessionStats sessionStats, FileStats fileStats)
        {
            if (sessionStats == null)
            {
                Log.LogError("SessionStats is empty");
                return;
            }

            try
            {
                UpdateStatus(sessionStats, fileStats);

                StateHandling(asperaEvent, sessionStats, fileStats);
            }
            catch (Exception e)
            {
                Log.LogFatal("Unhandled exeption " + e.Message);
                if (!_status.Errors.ContainsKey("unhandled"))
                {
                    _status.Errors.Add("unhandled", e.Message);
                }

            }

            if (sessionStats.State == SessionState.STATE_DONE || sessionStats.State == SessionState.STATE_ABORTED)
            {
                _resetEvent.Set();
            }
        }

        private void StateHandling(TransferEvent asperaEvent, SessionStats sessionStats, FileStats fileStats)
        {
            if (asperaEvent == TransferEvent.EVENT_ERROR)
            {
                // Repeated session errors are appended to the single "*" entry.
                if (!_status.Errors.ContainsKey("*"))
                {
                    _status.Errors.Add("*", "Aspera : " + sessionStats.ErrorDescription);
                }
                else
                {
                    _status.Errors["*"] = _status.Errors["*"] + sessionStats.ErrorDescription;
                }

                Log.LogError(_status.Errors.LastOrDefault().Value);
            }
            else if (asperaEvent == TransferEvent.EVENT_FILE)
            {
                if (fileStats != null)
                {
                    if (!_status.Errors.ContainsKey(fileStats.name))
                    {
                        _status.Errors.Add(fileStats.name, "Aspera : " + sessionStats.ErrorDescription + " " + fileStats.errDescription);
                    }

                    Log.LogError("Aspera : " + sessionStats.ErrorDescription + " " + fileStats.errDescription);

                    if (_errorHandling != ErrorHandling.IgnoreAll)
                    {
                        HandleError(sessionStats);
                    }
                }
                else
                {
                    _status.Errors.Add("*", "Aspera : " + sessionStats.ErrorDescription);
                    Log.LogError(_status.Errors.LastOrDefault().Value);
                    HandleError(sessionStats);
                }
            }

            // A skip is counted only when the file was reported skipped at its full size and the
            // local file is not empty; each name is listed once.
            if (fileStats != null && fileStats.startByte == fileStats.sizeBytes && fileStats.state == FileState.STATE_SKIPPED && new FileInfo(fileStats.name).Length > 0)
            {
                Log.LogWarnFormat("File won't be transferred (already exist) : {0}", fileStats.name);

                if (!_status.NotTransferredFiles.Contains(fileStats.name))
                {
                    _status.NotTransferredFiles.Add(fileStats.name);
                }

                if (_errorHandling == ErrorHandling.Abort)
                {
                    HandleError(sessionStats);
                }
            }
        }

        /// <summary>
        /// Failures to cancel are only logged, so callback handling carries on.
        /// </summary>
        private void HandleError(SessionStats sessionStats)
        {
            try
            {
                FaspManagerSingleton.CancelTransfer(sessionStats.Id);
            }
            catch (Exception e)
            {
                Log.LogError(e.Message);
            }
        }

        /// <summary>
        /// The notification carries job totals, e.g. 4,000,000 bytes from earlier orders plus
        /// 1,000,000 in this session gives 5,000,000. The stored status keeps only this session's
        /// figures, for the processor to add up.
        /// </summary>
        private void UpdateStatus(SessionStats sessionStats, FileStats fileStats)
        {
            Log.LogInfoFormat("name {0} - id {1} - bytes {2} - state {3}", fileStats != null ? fileStats.name : "", sessionStats.Id, sessionStats.TotalTransferredBytes, sessionStats.State);
            
            _notificationSender.UpdateRunningStatus(_duration + sessionStats.ElapsedUSec, _transferredBytes + sessionStats.TotalTransferredBytes);
            _status.writtenBytes  = sessionStats.TotalTransferredBytes ; 
            _status.duration = sessionStats.ElapsedUSec ; 
        }
    }
}
