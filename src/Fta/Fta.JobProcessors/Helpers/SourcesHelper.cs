using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Torbetor;
using Fta.Errors;

namespace Fta.JobProcessors.Helpers
{
    public class SourcesHelper
    {
        private static readonly ProjectBase.Tools.Logging.Wrapper.ILogger Log = ProjectBase.Logging.LoggerHelper.LoggerFactory.GetLogger(typeof (SourcesHelper));
        public static ulong ComputeSize(IEnumerable<string> sources)
        {
            ulong size = 0;
            foreach (var srcPath in sources)
            {
                try
                {
                    var attr = File.GetAttributes(srcPath);

                    //detect whether its a directory or file
                    if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        size += GetDirSize(srcPath);
                    else
                    {
                        size += GetFileSize(srcPath);
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e.Message);
                }
            }
            return size;
        }

        public static void DeleteSources(IEnumerable<string> sources)
        {
            foreach (var srcPath in sources)
            {
                var attr = File.GetAttributes(srcPath);
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    Directory.Delete(srcPath, true);
                }
                else
                {
                    File.Delete(srcPath);
                }
            }
        }

        public static List<string> ValidateFiles(List<string> sources, StringBuilder errorStringBuilder,
            bool abortOnError)
        {
            var srcsResolved = new List<string>();
            foreach (var src in sources)
            {
                if (Directory.Exists(src) || File.Exists(src))
                {
                    srcsResolved.Add(src);
                }
                else
                {
                    errorStringBuilder.AppendLine("Can't find " + src);
                }
            }
            if (abortOnError && errorStringBuilder.Length > 0)
            {
                throw new TorbetorStatusException(XStatusCode.CategoryTransferUnknownError, errorStringBuilder.ToString());
            }
            return srcsResolved;
        }

        private static ulong GetDirSize(string sDir)
        {
            ulong size = 0;
            var dirs = Directory.GetFiles(sDir);
            foreach (var path in dirs)
            {
                size += GetFileSize(path);
            }

            // Loop through directories
            var slDirs = Directory.GetDirectories(sDir);
            foreach (var sDir2 in slDirs)
                size += GetDirSize(sDir2);

            return size;
        }

        private static ulong GetFileSize(string path)
        {
            return (ulong)new FileInfo(path).Length;
        }
    }
}
