/*
 * Runs one transfer job over Aspera. The job is split into transfer orders, and each order is
 * started through the shared FASP manager and awaited on its listener. Byte and time totals carry
 * over from order to order, so progress notifications stay cumulative. Per-file errors collect in
 * one string builder, which decides between success, warning and abort. A start notification goes
 * out before any transfer, and a completion notification goes out after success, failure or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Aspera.Transfer;
using Torbetor;
using Fta.Errors;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;
using ProjectBase.Collections;
using ProjectBase.Logging;

namespace Fta.JobProcessors.Aspera
{
    // http://download.asperasoft.com/download/docs/entsdk/1.0/connect_java/Transfer_SDK/Javadoc/com/aspera/transfer/package-summary.html

    public class AsperaJobProcessor : IJobProcessor
    {
        private static readonly ProjectBase.Tools.Logging.Wrapper.ILogger Log = LoggerHelper.LoggerFactory.GetLogger(typeof(AsperaJobProcessor));
        private readonly Job _job;

        private readonly NotificationSender _notificationSender;

        public AsperaJobProcessor(Job job, IJobNotificationManager notificationManager)
        {
            _job = job;
            _notificationSender = new NotificationSender(notificationManager, _job);
        }

        /// <summary>
        /// Only the first destination and its first locator drive the transfer parameters, and
        /// orders run one after another on the calling thread. Exceptions are turned into job
        /// status here instead of escaping, so the completion notification at the end is still
        /// sent.
        /// </summary>
        public void Process(CancellationToken cancellationToken)
        {
            try
            {
                var dest = _job.Dests[0];

                var transferOrders = AsperaOrdersFactory.GetTransferOrders(_job);

                // The total source size is set before the start notification, so progress
                // percentages use the real size rather than the sender's initial value.
                _notificationSender.SetFilesSize(GetSourceSize(transferOrders));
                _notificationSender.StartJob();
                Log.LogInfo("Starting " + typeof(AsperaJobProcessor));

                // Only the Overwrite collision policy maps to overwriting on the remote side; any
                // other policy gets fair-transfer behaviour.
                var parameters = GetDefaultXferParams(dest.Locators[0] as AsperaLocator, (Dest.ECollisionPolicy.Overwrite == dest.CollisionPolicy));

                var errorStringBuilder = new StringBuilder();

                // Holds the session id of the order in flight. ProcessOrder writes it through a
                // ref, and the lambda below captures the same variable, so a cancellation request
                // cancels whichever session is currently running.
                string asperaJobId = null;

                cancellationToken.Register(() =>
                {
                    try
                    {
                        // Before the first order starts there is no session to cancel; the loop's
                        // own check then stops any further orders.
                        if (asperaJobId != null)
                        {
                            Log.LogError(asperaJobId);
                            FaspManagerSingleton.CancelTransfer(asperaJobId);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e.Message);
                    }
                });

                // Running totals shared by all orders: each listener starts from these values, and
                // ProcessOrder adds each finished session's bytes and duration back in.
                var totalstatus = new AsperaTransferListener.TransferStatus();

                foreach (var orderWrapper in transferOrders)
                {
                    // Cancellation is checked only between orders; a running order is interrupted
                    // by the registered callback instead.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    ProcessOrder(dest, totalstatus, orderWrapper, parameters, errorStringBuilder, ref asperaJobId);
                }

                // Sources of a Move are deleted only when the status is success, no error text was
                // recorded and no cancellation was requested, so a partial transfer leaves the
                // originals in place.
                if (_job.Operation == Operation.Move && _job.Status.InternalCode == XStatusCode.Success && errorStringBuilder.ToString().IsEmpty()
                    && !cancellationToken.IsCancellationRequested)
                {
                    SourcesHelper.DeleteSources(GetSources(transferOrders));
                }

                // Errors that did not abort the job end it as FailedWithtWarning; the throw is
                // caught just below and merged into the job status.
                if (!errorStringBuilder.ToString().IsEmpty())
                {
                    throw new TorbetorStatusException(new TorbetorStatus(XStatusCode.FailedWithtWarning, errorStringBuilder.ToString()));
                }
            }
            catch (TorbetorStatusException e)
            {
                _job.Status = TorbetorStatus.Combine(_job.Status, e.Status);
                Log.LogError(e.ToString());
            }
            catch (Exception e)
            {
                _job.Status = TorbetorStatus.Combine(_job.Status, new TorbetorStatus(XStatusCode.TorbetorErrors, e.Message));
                Log.LogError(e.ToString());
            }

            // Cancellation replaces whatever status was combined above.
            if (cancellationToken.IsCancellationRequested)
            {
                _job.Status = new TorbetorStatus(XStatusCode.JobCancelled);
            }

            _notificationSender.CompleteJob();
        }

        /// <summary>
        /// Runs one order to completion. It builds a listener, prunes invalid sources and starts
        /// the session, then blocks until the listener sees the session done or aborted. After that
        /// it adds the session's figures to the totals, releases the session reference and applies
        /// the error policy.
        /// </summary>
        private void ProcessOrder(Dest dest, AsperaTransferListener.TransferStatus totalstatus, JobOrderWrapper orderWrapper, XferParams parameters,
            StringBuilder errorStringBuilder, ref string asperaJobId)
        {
            // The listener receives the totals of earlier orders, so its progress reports continue
            // from where the previous order stopped.
            var listener = new AsperaTransferListener(_notificationSender,
                                                      GetPolicy(Dest.EFileErrorPolicy.AbortTransfer == dest.FileErrorPolicy, dest.CollisionPolicy),
                                                      totalstatus.duration,
                                                      totalstatus.writtenBytes
                );

            orderWrapper.Sources = SourcesHelper.ValidateFiles(orderWrapper.Sources, errorStringBuilder, Dest.EFileErrorPolicy.AbortTransfer == dest.FileErrorPolicy);

            var jobOrder = orderWrapper.GetJobOrder(parameters);

            asperaJobId = FaspManagerSingleton.StartTransfer(jobOrder, listener);

            Log.LogInfo("Transferring job " + _job.JobId + " files ( first : " + orderWrapper.Sources[0] + " to " + orderWrapper.Dests[0] + ") using Aspera (Id " + asperaJobId + ")");

            // The session may end on its own, through the listener's error policy, or through the
            // job's cancellation callback.
            listener.WaitFinished();

            var status = listener.GetStatus();

            totalstatus.duration += status.duration;
            totalstatus.writtenBytes += status.writtenBytes;

            Log.LogInfo("Finished files from job " + _job.JobId + " ( first : " + orderWrapper.Sources[0] + " to " + orderWrapper.Dests[0] + ") using Aspera (Id " + asperaJobId + ")");

            // The manager does not drop finished sessions automatically, so each one is released
            // here once its status has been read.
            FaspManagerSingleton.RemoveTransferReference(asperaJobId);

            HandleStatus(status, errorStringBuilder, dest.CollisionPolicy, Dest.EFileErrorPolicy.AbortTransfer == dest.FileErrorPolicy);
        }

        /// <summary>
        /// Under the Skip collision policy, each file left untouched because it already existed
        /// counts as an error. With abortOnError, the whole accumulated text is thrown, including
        /// earlier orders' errors, which ends the order loop in Process.
        /// </summary>
        private void HandleStatus(AsperaTransferListener.TransferStatus status, StringBuilder errorStringBuilder, Dest.ECollisionPolicy policy, bool abortOnError)
        {
            if (status.NotTransferredFiles.Count > 0 && policy == Dest.ECollisionPolicy.Skip)
            {
                foreach (var f in status.NotTransferredFiles)
                {
                    status.Errors.Add(f, "File not transferred (already exists)");
                }
            }

            if (status.Errors.Count > 0)
            {
                foreach (var kvp in status.Errors)
                {
                    errorStringBuilder.AppendLine(kvp.Key + " - " + kvp.Value);
                }

                if (abortOnError)
                {
                    throw new TorbetorStatusException(XStatusCode.TorbetorErrors, errorStringBuilder.ToString());
                }
            }
        }

        /// <summary>
        /// Without abort-on-error, the listener ignores file errors. With it, file errors cancel
        /// the session, and existing-file skips also cancel it when collisions are to be skipped.
        /// Example: AbortTransfer with Overwrite gives IgnoreCollision.
        /// </summary>
        private AsperaTransferListener.ErrorHandling GetPolicy(bool abortOnError, Dest.ECollisionPolicy policy)
        {
            if (!abortOnError)
            {
                return AsperaTransferListener.ErrorHandling.IgnoreAll;
            }

            if (policy != Dest.ECollisionPolicy.Skip)
            {
                return AsperaTransferListener.ErrorHandling.IgnoreCollision;
            }

            return AsperaTransferListener.ErrorHandling.Abort;
        }

        private IEnumerable<string> GetSources(JobOrderWrapper[] orders)
        {
            var list = new List<string>();
            foreach (var order in orders)
            {
                list.AddRange(order.Sources);
            }
            return list;
        }

        private ulong GetSourceSize(JobOrderWrapper[] orders)
        {
            return SourcesHelper.ComputeSize(GetSources(orders));
        }

        /// <summary>
        /// Uri reports -1 when the locator names no port, so 22 is used then. Absent optional
        /// locator parameters fall back to the defaults listed here.
        /// </summary>
        private static XferParams GetDefaultXferParams(AsperaLocator locator, bool overWrite)
        {
            return new XferParams
                {
                    tcpPort = locator.Path.Port == -1 ? 22 : locator.Path.Port,
                    createDirs = locator.IsFolder,
                    overwritePolicy = overWrite ? OverwritePolicy.ALWAYS : OverwritePolicy.FAIR_TRANSFER,
                    preserveDates = true,
                    removeFileAfterTransfer = false,
                    datagramSize = ExtractOptionalConfig(locator.GetParameters(AsperaLocator.Parameters.DatagramSize), 0),
                    udpPort = ExtractOptionalConfig(locator.GetParameters(AsperaLocator.Parameters.UdpPort), 33001),
                    minimumRateKbps = ExtractOptionalConfig(locator.GetParameters(AsperaLocator.Parameters.MinimumRateKbps), 0),
                    targetRateKbps = ExtractOptionalConfig(locator.GetParameters(AsperaLocator.Parameters.TargetRateKbps), 10000),
                    encryption = ExtractOptionalConfig(locator.GetParameters(AsperaLocator.Parameters.Encryption), false),
                };
        }

        /// <summary>
        /// A missing parameter yields the default. A present one is converted with
        /// Convert.ChangeType, e.g. "5000" becomes 5000 for an int. A value that cannot be
        /// converted ends the job as ParameterHasInvalidValue before any transfer starts.
        /// </summary>
        private static T ExtractOptionalConfig<T>(string value, T defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            try
            {
                var v = (T)Convert.ChangeType(value, typeof(T));
                Log.LogInfoFormat("Using value {0}", v);
                return v;
            }
            catch (Exception)
            {
                Log.LogErrorFormat("Invalid value {0}, using default {1}", value, defaultValue);
                throw new TorbetorStatusException(XStatusCode.ParameterHasInvalidValue, "Parameter has an invalid value " + value);
            }
        }
    }
}
