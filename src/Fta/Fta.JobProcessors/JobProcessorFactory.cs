/*
 * Checks a job against the transfer shapes supported now and picks a processor for it. A
 * Windows-path destination gets the stream copier, and any other destination type gets the Aspera
 * processor. Missing sources or destinations raise ArgumentException, and unsupported shapes raise
 * NotImplementedException.
 */
using System;
using System.IO;
using System.Linq;
using Fta.JobProcessors.Aspera;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;

namespace Fta.JobProcessors
{
    public class JobProcessorFactory : IJobProcessorFactory
    {
        public IJobProcessor CreateJobProcessor(Job job, IJobNotificationManager notificationManager)
        {
            ValidateJob(job);
            // ValidateJob has already required exactly one destination with exactly one locator,
            // so only that locator's type decides.
            if (job.Dests[0].Locators[0].Type == LocatorType.WindowsPath)
            {
                return new SourceStreamJobProcessor(job, notificationManager);
            }
            return new AsperaJobProcessor(job, notificationManager);
        }

        private static void ValidateJob(Job job)
        {
            if ((job.Sources == null) || (job.Sources.Length < 1) || (job.Sources[0].Locators.Length < 1))
            {
                throw new ArgumentException("A source containing a location is required !");
            }
            if ((job.Dests == null) || (job.Dests.Length < 1) || (job.Dests[0].Locators.Length < 1))
            {
                throw new ArgumentException("A destination containing a location required !");
            }
            // The earlier check rules out zero sources, so this rejects two or more.
            if (job.Sources.Length != 1)
            {
                throw new NotImplementedException("Only one source is supported");
            }
            if (job.Dests.Length > 1)
            {
                throw new NotImplementedException("Only one dest is supported at the moment");
            }
            if (job.Dests[0].Locators.Length != 1)
            {
                throw new NotImplementedException("Only one location in the destination's manifest is supported");
            }
            if (job.Sources[0].Locators.Any(loc => loc.Type != LocatorType.WindowsPath))
            {
                throw new NotImplementedException("We can only read Windows files !");
            }

            // Folder locators are exempt, but every file locator must sit in the first locator's
            // directory, compared case-insensitively, so C:\In\a.mxf and c:\in\b.wav pass.
            string basePath = Path.GetDirectoryName(job.Sources[0].Locators[0].Path.LocalPath);
            if (job.Sources[0].Locators.Any(loc => !loc.IsFolder && string.Compare(Path.GetDirectoryName(loc.Path.LocalPath), basePath, StringComparison.OrdinalIgnoreCase) != 0))
            {
                throw new NotImplementedException("Files in a manifest must be in a same folder.");
            }

            // The following else-if runs only when this test fails, so the file-destination checks
            // apply when no source is a folder or when the destination is not a Windows path.
            if (job.Sources[0].Locators.Any(loc => loc.IsFolder && job.Dests[0].Locators[0].Type == LocatorType.WindowsPath))
            {
                throw new NotImplementedException("Source folder not supported for windows copy");
            }
            else if (!job.Dests[0].Locators[0].IsFolder)
            {
                // A single destination file can take only one plain source file: no folders, no
                // second locator and no companion or dependency expansion.
                if ( job.Sources[0].Locators.Any(loc => loc.IsFolder))
                {
                    throw new NotImplementedException("Source directory aren't supported for dest file.");
                }
                if (job.Sources[0].Locators.Length > 1)
                {
                    throw new NotImplementedException("Can't move multiple files to a single file (use folder destination)");
                }
                if (job.Sources[0].WithCompagnion || job.Sources[0].WithDependencies)
                {
                    throw new NotImplementedException("Can't move a file and the dependencies/companion to a single file (use folder destination)");
                }
            }
        }
    }
}
