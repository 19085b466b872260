// Stand-in for the Aspera FASP SDK (Aspera.Transfer). The SDK and its ascp can't be had here, so this
// does the transfer itself, on this machine: the remote host's file system is this machine's; host,
// user and password are kept but never dialled.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Aspera.Transfer
{
    public enum OverwritePolicy
    {
        ALWAYS,
        FAIR_TRANSFER
    }

    public enum TransferEvent
    {
        EVENT_PROGRESS,
        EVENT_FILE,
        EVENT_ERROR,
        EVENT_SESSION_STOP
    }

    public enum SessionState
    {
        STATE_RUNNING,
        STATE_DONE,
        STATE_ABORTED
    }

    public enum FileState
    {
        STATE_FINISHED,
        STATE_SKIPPED,
        STATE_FAILED
    }

    public interface FileTransferListener
    {
        void fileSessionEvent(TransferEvent transferEvent, SessionStats sessionStats, FileStats fileStats);
    }

    public static class Environment
    {
        public static string FaspScpPath { get; private set; }

        public static void setFaspScpPath(string path)
        {
            FaspScpPath = path;
        }
    }

    public class XferParams
    {
        public int tcpPort;
        public int udpPort;
        public int datagramSize;
        public int minimumRateKbps;
        public int targetRateKbps;
        public bool encryption;
        public bool createDirs;
        public bool preserveDates;
        public bool removeFileAfterTransfer;
        public OverwritePolicy overwritePolicy;
    }

    public abstract class FileLocation
    {
        public readonly List<string> Paths = new List<string>();

        public void addPath(string path)
        {
            Paths.Add(path);
        }
    }

    public class LocalFileLocation : FileLocation
    {
    }

    public class RemoteFileLocation : FileLocation
    {
        public RemoteFileLocation(string host, string user, string password)
        {
            Host = host;
            User = user;
            Password = password;
        }

        public string Host { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
    }

    public class JobOrder
    {
        public JobOrder(FileLocation source, FileLocation destination, XferParams xferParams)
        {
            Source = source;
            Destination = destination;
            XferParams = xferParams;
        }

        public FileLocation Source { get; private set; }
        public FileLocation Destination { get; private set; }
        public XferParams XferParams { get; private set; }
    }

    public class SessionStats
    {
        public string Id;
        public SessionState State;
        public ulong TotalTransferredBytes;
        public ulong ElapsedUSec;
        public string ErrorDescription;
    }

    public class FileStats
    {
        public string name;
        public FileState state;
        public long startByte;
        public long sizeBytes;
        public string errDescription;
    }

    public class FaspManager
    {
        private static FaspManager _instance;
        private static readonly object InstanceLock = new object();
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();

        public bool AutoRemoveCompletedTransferReferences { get; set; }

        public static FaspManager getInstance()
        {
            lock (InstanceLock)
            {
                return _instance ?? (_instance = new FaspManager());
            }
        }

        public static void destroy()
        {
            lock (InstanceLock)
            {
                if (_instance != null)
                {
                    foreach (var session in _instance._sessions.Values)
                    {
                        session.Cancelled = true;
                    }
                    _instance._sessions.Clear();
                    _instance = null;
                }
            }
        }

        /// <summary>Starts the session on a background thread and returns its id at once.</summary>
        public string startTransfer(JobOrder order, FileTransferListener listener)
        {
            var session = new Session(order, listener);
            _sessions[session.Stats.Id] = session;
            new Thread(() =>
            {
                session.Run();
                if (AutoRemoveCompletedTransferReferences)
                {
                    removeTransferReference(session.Stats.Id);
                }
            }) { IsBackground = true }.Start();
            return session.Stats.Id;
        }

        /// <summary>Stops the session after the file in progress.</summary>
        public void cancelTransfer(string id)
        {
            GetSession(id).Cancelled = true;
        }

        public SessionStats getSessionStats(string id)
        {
            return GetSession(id).Stats;
        }

        public bool removeTransferReference(string id)
        {
            Session session;
            return _sessions.TryRemove(id, out session);
        }

        private Session GetSession(string id)
        {
            Session session;
            if (id == null || !_sessions.TryGetValue(id, out session))
            {
                throw new ArgumentException("Unknown transfer session " + id);
            }
            return session;
        }

        private class Session
        {
            private readonly JobOrder _order;
            private readonly FileTransferListener _listener;
            private readonly Stopwatch _watch = new Stopwatch();

            public readonly SessionStats Stats = new SessionStats { Id = Guid.NewGuid().ToString(), State = SessionState.STATE_RUNNING };
            public volatile bool Cancelled;

            public Session(JobOrder order, FileTransferListener listener)
            {
                _order = order;
                _listener = listener;
            }

            public void Run()
            {
                _watch.Start();
                var aborted = false;
                try
                {
                    var p = _order.XferParams;
                    var dest = _order.Destination.Paths[0];
                    if (p.createDirs)
                    {
                        Directory.CreateDirectory(dest);
                    }
                    var destIsFolder = Directory.Exists(dest);
                    foreach (var source in _order.Source.Paths)
                    {
                        var target = destIsFolder ? Path.Combine(dest, Path.GetFileName(source.TrimEnd('/', '\\'))) : dest;
                        var files = Directory.Exists(source) ? Directory.GetFiles(source, "*", SearchOption.AllDirectories) : new[] { source };
                        foreach (var file in files)
                        {
                            if (Cancelled)
                            {
                                break;
                            }
                            TransferFile(file, file == source ? target : Path.Combine(target, Path.GetRelativePath(source, file)), destIsFolder);
                        }
                    }
                }
                catch (Exception e)
                {
                    aborted = true;
                    Stats.ErrorDescription = e.Message;
                    Fire(TransferEvent.EVENT_ERROR, null);
                }
                Stats.State = aborted || Cancelled ? SessionState.STATE_ABORTED : SessionState.STATE_DONE;
                Fire(TransferEvent.EVENT_SESSION_STOP, null);
            }

            private void TransferFile(string file, string target, bool createParent)
            {
                var stats = new FileStats { name = file, state = FileState.STATE_FINISHED };
                var transferEvent = TransferEvent.EVENT_PROGRESS;
                try
                {
                    stats.sizeBytes = new FileInfo(file).Length;
                    if (_order.XferParams.overwritePolicy == OverwritePolicy.FAIR_TRANSFER && File.Exists(target) && new FileInfo(target).Length == stats.sizeBytes)
                    {
                        stats.state = FileState.STATE_SKIPPED;
                        stats.startByte = stats.sizeBytes;
                    }
                    else
                    {
                        if (createParent)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                        }
                        File.Copy(file, target, true);
                        if (_order.XferParams.preserveDates)
                        {
                            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
                        }
                        Stats.TotalTransferredBytes += (ulong)stats.sizeBytes;
                    }
                }
                catch (Exception e)
                {
                    transferEvent = TransferEvent.EVENT_FILE;
                    stats.state = FileState.STATE_FAILED;
                    stats.errDescription = e.Message;
                }
                Fire(transferEvent, stats);
            }

            private void Fire(TransferEvent transferEvent, FileStats fileStats)
            {
                Stats.ElapsedUSec = (ulong)(_watch.Elapsed.Ticks / 10);
                if (_listener != null)
                {
                    _listener.fileSessionEvent(transferEvent, Stats, fileStats);
                }
            }
        }
    }
}
