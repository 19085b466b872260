/*
 * Copies Windows source files to every destination that has not yet failed by streaming each file
 * into all of them at once. Process expands the source locators into file paths and reports the
 * total size and start. For each file it opens output streams, runs a double-buffered copy and
 * disposes the streams. A failure for one destination is recorded on that destination instead of
 * stopping the job, and UpdateJobStatus folds these into the job status at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torbetor;
using Fta.Errors;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;
using ProjectBase.Tools.Logging.Wrapper;

namespace Fta.JobProcessors
{
    public class SourceStreamJobProcessor : IJobProcessor
    {
        private readonly Job _job;
        private readonly NotificationSender _notificationSender;
        private static readonly ILogger Log = ProjectBase.Logging.LoggerHelper.LoggerFactory.GetLogger(typeof(SourceStreamJobProcessor));
        /// <summary>
        /// Set at construction, so the elapsed time reported during Process includes any wait
        /// before Process starts.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        /// <summary>
        /// Running total over all files of bytes read and handed to the writers, counted before
        /// those writes complete.
        /// </summary>
        private ulong _writtenBytes;

        public SourceStreamJobProcessor(Job job, IJobNotificationManager notificationManager)
        {
            _job = job;
            _notificationSender = new NotificationSender(notificationManager, _job);
        }


        private static string GetDestPath(string src, Dest dest)
        {
            // With a folder destination the source file name is appended, e.g. C:\in\a.mxf to
            // folder D:\out gives D:\out\a.mxf; a file destination is used as is.
            return dest.Locators[0].IsFolder ? Path.Combine(dest.Locators[0].Path.LocalPath, Path.GetFileName(src)) : dest.Locators[0].Path.LocalPath;
        }

        private List<string> GetSources()
        {
            var result = new List<string>();

            var source = _job.Sources[0];
            var analyzer = new AssociatedFilesAnalyzer();
            foreach (var locator in source.Locators)
            {
                if (locator.IsFolder)
                {
                    throw new ArgumentException("Source folder not supported");
                }
                // Each locator is expanded using the source's dependency and companion flags, so
                // one locator can yield several paths.
                result.AddRange(analyzer.GetAssociatedFiles(locator.Path.LocalPath, source.WithDependencies, source.WithCompagnion));
            }
            return result;
        }

        public void Process(CancellationToken cancellationToken)
        {
            var streams = new List<Tuple<FileStream, Dest>>();
            try
            {
                var sources = GetSources();
                _notificationSender.SetFilesSize(SourcesHelper.ComputeSize(sources));
                _notificationSender.StartJob();

                foreach (var src in sources)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    foreach (var dest in _job.Dests)
                    {
                        // Destinations that already failed are skipped; a Skip collision returns
                        // success with no stream, so that destination gets no copy of this file.
                        if (dest.IsOk)
                        {
                            FileStream stream;
                            var succes = TryGetOutputStream(src, dest, out stream);
                            if (succes && stream != null)
                            {
                                streams.Add(new Tuple<FileStream, Dest>(stream, dest));
                            }
                        }
                    }
                    // Exceptions from the copy itself are charged to every destination still OK,
                    // and the remaining files are still copied.
                    ExecuteAndReportErrorsToDest(() => CopyOneSource(cancellationToken, src, streams), src);
                    // Elapsed whole milliseconds times 1000, e.g. 2.5 s gives 2,500,000.
                    _notificationSender.UpdateRunningStatus((ulong)(DateTime.Now - _startTime).TotalMilliseconds * 1000, _writtenBytes);
                    foreach (var s in streams)
                    {
                        s.Item1.Dispose();
                    }
                    streams.Clear();
                }

                // Sources are deleted only for a Move that ended uncancelled with no job error and
                // with every destination OK and with empty extra info. SetDestError appends to
                // that extra info on each recorded failure.
                if (_job.Operation == Operation.Move && _job.Status.InternalCode == XStatusCode.NoError && !cancellationToken.IsCancellationRequested
                    && _job.Dests.All(dest => dest.IsOk && string.IsNullOrEmpty(dest.Status.ExtraInfo)))
                {
                    SourcesHelper.DeleteSources(sources);
                }
            }
            catch (TorbetorStatusException e)
            {
                _job.Status = TorbetorStatus.Combine(_job.Status, e.Status);
                Log.LogError(e.ToString());
            }
            catch (Exception e)
            {
                // Any other failure, such as the folder-source ArgumentException, becomes a
                // generic transfer error combined into the job status, and the job is still
                // completed below.
                _job.Status = TorbetorStatus.Combine(_job.Status, new TorbetorStatus(XStatusCode.CategoryTransferUnknownError, e.Message));
                Log.LogError(e.ToString());
            }
            finally
            {
                foreach (var s in streams)
                {
                    s.Item1.Dispose();
                }
            }

            // Runs after the try, so a failed job still gets its final status and completion
            // notification.
            UpdateJobStatus(cancellationToken);
            _notificationSender.CompleteJob();
        }

        private void UpdateJobStatus(CancellationToken cancellationToken)
        {
            foreach (var dest in _job.Dests)
            {
                // A destination that stayed OK but logged per-file failures is marked as an
                // ignored partial failure and keeps its extra info.
                if (dest.IsOk && !string.IsNullOrEmpty(dest.Status.ExtraInfo))
                {
                    dest.Status = new TorbetorStatus(XStatusCode.IgnoredPartialFailure, dest.Status.ExtraInfo);
                }
            }
            if (_job.Status.InternalCode == XStatusCode.NoError)
            {
                // Applies only when the job itself has no error: mixed destination results become
                // PartialFailure, and if none succeeded the first destination's status becomes the
                // job status.
                if (_job.Dests.Any(dest => !dest.IsOk))
                {
                    if (_job.Dests.Any(dest => dest.IsOk))
                    {
                        _job.Status = new TorbetorStatus(XStatusCode.PartialFailure);
                    }
                    else
                    {
                        _job.Status = _job.Dests[0].Status;
                    }
                }
            }

            if (_job.Status.InternalCode == XStatusCode.NoError && cancellationToken.IsCancellationRequested)
            {
                _job.Status = new TorbetorStatus(XStatusCode.Cancelled);
            }
        }
        private void ExecuteAndReportErrorsToDest(Action fct, string src)
        {
            try
            {
                fct();
            }
            catch (Exception e)
            {
                foreach (var dest in _job.Dests)
                {
                    if (dest.IsOk)
                    {
                        SetDestError(src, dest, e);
                    }
                }
            }
        }

        private void CopyOneSource(CancellationToken cancellationToken, string src, List<Tuple<FileStream, Dest>> streams)
        {
            // No stream means every destination failed or skipped this file, so the source is not
            // opened.
            if (streams.Count <= 0)
            {
                Log.LogInfoFormat("Nothing to write for {0} ", src);
                return;
            }

            // Two 1,000,000-byte buffers alternate: one chunk is read while writes of the previous
            // chunk from the other buffer may still run. Those writes are awaited after the read
            // and before new ones start, so a buffer is never refilled while it is being written.
            // A 2,500,000-byte file reads 1,000,000, 1,000,000, 500,000, then 0, which ends the
            // loop.
            var buffer = new byte[2][] { new byte[1000000], new byte[1000000] };
            int i = 0;

            var writingTasks = new List<Task>();

            Log.LogInfoFormat("Start - copy from {0} to {1}", src, streams[0].Item2.Locators[0].Path);
            using (var input = File.OpenRead(src))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    i = (i + 1) % 2;

                    var bytesRead = input.Read(buffer[i], 0, buffer[i].Length);
                    // With the token passed in, WaitAll throws OperationCanceledException on
                    // cancellation, and SetDestError adds no destination error for it.
                    Task.WaitAll(writingTasks.ToArray(), cancellationToken);
                    writingTasks.Clear();
                    _notificationSender.UpdateRunningStatus((ulong)(DateTime.Now - _startTime).TotalMilliseconds * 1000, _writtenBytes);
                    _writtenBytes += (ulong)bytesRead;
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    foreach (var stream in streams)
                    {
                        writingTasks.Add(Write(stream.Item1, stream.Item2, buffer[i], bytesRead, cancellationToken));
                    }
                }
            }
            Log.LogInfoFormat("End - copy from {0} to {1}", src, streams[0].Item2.Locators[0].Path);
        }

        private async Task Write(FileStream output, Dest dest, byte[] buffer, int size, CancellationToken cancellationToken)
        {
            // A destination that failed on an earlier chunk or file gets no more writes; errors
            // here are recorded without the source path.
            if (!dest.IsOk)
            {
                return;
            }
            try
            {
                await output.WriteAsync(buffer, 0, size, cancellationToken);
            }
            catch (Exception e)
            {
                SetDestError("", dest, e);
            }
        }

        private static bool TryGetOutputStream(string src, Dest dest, out FileStream output)
        {
            output = null;
            try
            {
                var destPath = GetDestPath(src, dest);
                var exists = File.Exists(destPath);
                // Abort turns an existing file into this destination's error, Skip returns true
                // with a null stream, and any other policy deletes the file and writes a new one.
                if (exists && dest.CollisionPolicy == Dest.ECollisionPolicy.Abort)
                {
                    throw new Exception("File already exists " + destPath);
                }
                if (exists && dest.CollisionPolicy == Dest.ECollisionPolicy.Skip)
                {
                    Log.LogInfoFormat("Skipping file {0}, already existing", destPath);
                    return true;
                }
                if (exists)
                {
                    File.Delete(destPath);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                output = File.OpenWrite(destPath);
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including the Abort collision, is recorded on the destination and
                // reported as false.
                SetDestError(src, dest, e);
            }
            return false;
        }

        private static void SetDestError(string src, Dest dest, Exception e)
        {
            if (e is OperationCanceledException)
            {
                return;
            }
            // Only the Abort policy adds an error status, but every policy appends the message to
            // extra info, which blocks source deletion on Move and marks a still-OK destination
            // IgnoredPartialFailure.
            if (dest.FileErrorPolicy == Dest.EFileErrorPolicy.Abort)
            {
                dest.Status = TorbetorStatus.Combine(dest.Status, new TorbetorStatus(XStatusCode.CategoryTransferUnknownError));
            }
            dest.Status.AppendToExtraInfo("Failed to move " + src + " " + e.Message);
        }
    }
}
