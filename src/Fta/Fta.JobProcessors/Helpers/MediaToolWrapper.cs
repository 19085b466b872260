/*
 * Runs a command-line media tool from an EEF folder next to this assembly and turns its JSON
 * output into the list of files a media file depends on. GetAssociatedMediaFiles checks that the
 * file exists and calls ExecuteCommand. ExecuteCommand starts the process, reads all of stdout and
 * throws ProcessReturnErrorException on a non-zero exit code. The url of each manifestEntries item
 * is then read back as a local path. If the JSON has no manifestEntries, or the tool fails on an
 * extension outside the known media list, the input path alone is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fta.JobProcessors.Helpers
{
    [Serializable]
    public class MediaToolWrapperErrorException : Exception
    {
        /// <summary>
        /// Protected, so only the two derived exceptions can be created, while callers can still
        /// catch this base type for either failure.
        /// </summary>
        protected MediaToolWrapperErrorException(string message) : base(message) { }
    }
    [Serializable]
    public class ProcessReturnErrorException : MediaToolWrapperErrorException
    {
        public ProcessReturnErrorException(string message) : base(message) { }
    }
    [Serializable]
    public class FileDoesNotExistException : MediaToolWrapperErrorException
    {
        public FileDoesNotExistException(string message) : base(message) { }
    }

    public class MediaToolWrapper
    {
        /// <summary>
        /// Extensions for which a tool failure counts as a real error; the lookup in
        /// GetAssociatedMediaFiles is exact and case-sensitive, so ".MXF" is not matched.
        /// </summary>
        private static readonly string[] MediaExtentionList = { ".tga", ".clp", ".png", ".xml", ".km", ".aac", ".mp3", ".m3u", ".m3u8", ".aaf", ".mov", ".imx", ".avi", ".wav", ".dv", ".dif", ".es", ".mpeg", ".ts", ".m2a", ".mxf", ".mp4", ".m2t", ".m2ts", ".mpg", ".ps", ".raw", ".vob", ".wmv", ".wave", ".m2v" };
        private static readonly ProjectBase.Tools.Logging.Wrapper.ILogger Log = ProjectBase.Logging.LoggerHelper.LoggerFactory.GetLogger(typeof(MediaToolWrapper));
        private const string MediaToolPath = "EEF";
        private const string MediaToolExe = "TORBETORMediaTool.exe";

        /// <summary>
        /// Execute a command on the Media tool. Command line can return data on stdout.
        /// </summary>
        /// <param name="command">The command to run on Media Tool.</param>
        /// <returns>return the information returned by command on stdout.</returns>
        private string ExecuteCommand(string command)
        {
            try
            {
                // The tool is found relative to the assembly's folder rather than the process
                // working directory, with .\ used when no directory can be derived.
                var curPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(MediaToolWrapper)).Location) ?? ".\\";
                var mediaToolPath = System.IO.Path.Combine(curPath, MediaToolPath);
                var mediaToolCmd = System.IO.Path.Combine(mediaToolPath, MediaToolExe);
                Log.LogInfo("Running TORBETORMediaTool from \"" + curPath + "\" with those arguments \"" + mediaToolCmd + "\"");
                var mediaToolAssociatedFileExecutable =
                    new Process
                    {
                        StartInfo =
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            FileName = mediaToolCmd,
                            WorkingDirectory = mediaToolPath,
                            Arguments = command,
                            StandardOutputEncoding = Encoding.UTF8,
                            CreateNoWindow = true
                        }
                    };
                mediaToolAssociatedFileExecutable.Start();
                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full output pipe while this thread waits for it to exit.
                var output = mediaToolAssociatedFileExecutable.StandardOutput.ReadToEnd();
                mediaToolAssociatedFileExecutable.WaitForExit();
                if (mediaToolAssociatedFileExecutable.ExitCode != 0)
                {
                    var error = "TORBETORMediaTool return error " + mediaToolAssociatedFileExecutable.ExitCode;
                    Log.LogError(error);
                    throw new ProcessReturnErrorException(error);
                }
                Log.LogInfo("TORBETORMediaTool says: " + output);
                return output;
            }
            catch (Exception e)
            {
                // Every failure, including the exit-code exception thrown above, is logged here
                // and rethrown unchanged with its stack trace.
                Log.LogError(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Analyse the media file to return a list of associated files. Associated files contains files needed to decrypt / play data. eg: Clip's Mxf, sidecar nvcc.mxf, index files for long gop...
        /// </summary>
        /// <param name="filePath">Path of the file to analyse.</param>
        /// <returns>Path list of associated media files.</returns>
        public string[] GetAssociatedMediaFiles(string filePath)
        {
            if(!File.Exists(filePath))
            {
                var error = "Impossible to get associated media files on missing file: " + filePath;
                Log.LogError(error);
                throw new FileDoesNotExistException(error);
            }
            try
            {
                // The path is wrapped in quotes so a path containing spaces reaches the tool as
                // one argument.
                var result = ExecuteCommand("--datamodel /PATH=\"" + filePath + "\" --GetAssociatedMediaFiles");
                var json = JObject.Parse(result);
                JToken value;
                if (json.TryGetValue("manifestEntries", StringComparison.InvariantCultureIgnoreCase, out value))
                {
                    var files = from item in value select UriToUnc(item["url"].Value<string>());
                    return files.Distinct().ToArray();
                }
                // A valid answer without manifestEntries means the file has no associated files.
                return new[] {filePath};
            }
            catch (ProcessReturnErrorException)
            {
                // Only exit-code failures reach here, so JSON parse errors propagate. A failure on
                // a listed extension is rethrown, while an unlisted one such as .txt is treated as
                // a file without associated files.
                var ext = Path.GetExtension(filePath);
                if (MediaExtentionList.Contains(ext))
                {
                    Log.LogError("MediaTool returned an error on a supported extension: " + ext);
                    throw;
                }
                Log.LogWarn("MediaTool returned an error on an unsupported extension: " + ext);
                return new[] {filePath};
            }
        }

        private string UriToUnc(string uri)
        {
            return new Uri(uri).LocalPath;
        }
    }
}
