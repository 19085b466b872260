/*
 * Expands a source path into the files that should travel with it. A directory stands for itself,
 * while a file may add its media dependencies and companion files; the result is deduplicated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fta.JobProcessors.Helpers
{
    public class AssociatedFilesAnalyzer
    {
        private readonly string[] _extentions = {".fcpxml", ".xml", ".aaf", ".torbetor.xml",};

        public List<string> GetAssociatedFiles(string localPath, bool withDependencies, bool withCompagnion)
        {
            if (Directory.Exists(localPath))
            {
                return new List<string> { localPath };
            }

            var mediaToolWrapper = new MediaToolWrapper();
            List<string> files;

            if (withDependencies)
            {
                files = mediaToolWrapper.GetAssociatedMediaFiles(localPath).ToList();
            }
            else
            {
                files = new List<string> { localPath };
            }

            if (withCompagnion)
            {
                GetAssociatedCompagnonFiles(files, localPath);
            }

            // Distinct keeps the first spelling of each path regardless of case, and Reverse then
            // puts later additions first, e.g. [clip.mov, clip.xml] becomes [clip.xml, clip.mov].
            return files.Distinct(StringComparer.CurrentCultureIgnoreCase).Reverse().ToList();
        }

        private void GetAssociatedCompagnonFiles(List<string> files, string filePath)
        {
            // FTA-118: check for companion xmp files:
            var xmpCompagnon = filePath + ".xmp";
            // The xmp companion keeps the full original name, e.g. clip.mov.xmp.
            if (File.Exists(xmpCompagnon))
            {
                files.Add(xmpCompagnon);
            }

            foreach (var extention in _extentions)
            {
                // ChangeExtension replaces only the last extension, so clip.mov gives
                // clip.torbetor.xml.
                var newpath = Path.ChangeExtension(filePath, extention);
                if (File.Exists(newpath))
                {
                    files.Add(newpath);
                }
            }
        }
    }
}
