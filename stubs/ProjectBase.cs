// Stand-in for the ProjectBase libraries (logging wrapper and collection helpers):
// a logger that writes each message, with its level and the logging type's name, to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectBase.Tools.Logging.Wrapper
{
    public interface ILogger
    {
        void LogInfo(string message);
        void LogInfoFormat(string format, params object[] args);
        void LogWarn(string message);
        void LogWarnFormat(string format, params object[] args);
        void LogError(string message);
        void LogErrorFormat(string format, params object[] args);
        void LogFatal(string message);
    }
}

namespace ProjectBase.Logging
{
    using ProjectBase.Tools.Logging.Wrapper;

    public static class LoggerHelper
    {
        public static class LoggerFactory
        {
            public static ILogger GetLogger(Type type)
            {
                return new StandardErrorLogger(type.Name);
            }
        }

        private class StandardErrorLogger : ILogger
        {
            private readonly string _name;

            public StandardErrorLogger(string name)
            {
                _name = name;
            }

            private void Write(string level, string message)
            {
                Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, _name, message);
            }

            public void LogInfo(string message) { Write("INFO", message); }
            public void LogInfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args)); }
            public void LogWarn(string message) { Write("WARN", message); }
            public void LogWarnFormat(string format, params object[] args) { Write("WARN", string.Format(format, args)); }
            public void LogError(string message) { Write("ERROR", message); }
            public void LogErrorFormat(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }
            public void LogFatal(string message) { Write("FATAL", message); }
        }
    }
}

namespace ProjectBase.Collections
{
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }
    }
}
