/*
 * Splits a job's first source into Aspera transfer orders aimed at the first destination locator.
 * Each folder locator becomes its own order. File locators are expanded with their associated
 * files, merged, deduplicated without regard to case and sent as a single order placed after the
 * folder orders. A missing input file is reported as FailedToFindInputFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torbetor;
using Fta.Errors;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;
using ProjectBase.Collections;

namespace Fta.JobProcessors.Aspera
{
    internal class AsperaOrdersFactory
    {
        internal static JobOrderWrapper[] GetTransferOrders(Job job)
        {
            try
            {
                var mediaDest = job.Dests[0].Locators[0] as AsperaLocator;

                var transferOrders = new List<JobOrderWrapper>();
                var files = new List<string>();
                var source = job.Sources[0];
                var analyzer = new AssociatedFilesAnalyzer();
                foreach (var media in source.Locators)
                {
                    if (media.IsFolder)
                    {
                        transferOrders.AddRange(CreateOrderForSourceFolder(media, mediaDest));
                    }
                    else
                    {
                        // Expansion can add dependency and companion files, so the same file may
                        // arrive from several locators; the Distinct below removes those repeats.
                        files.AddRange(analyzer.GetAssociatedFiles(media.Path.LocalPath, source.WithDependencies, source.WithCompagnion));
                    }
                }

                if (!files.IsEmpty())
                {
                    files = files.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                    transferOrders.AddRange(CreateOrderForSingleFolderSource(mediaDest, files));
                }

                return transferOrders.ToArray();
            }
            catch (FileDoesNotExistException e)
            {
                throw new TorbetorStatusException(XStatusCode.FailedToFindInputFiles, e.Message);
            }
        }

        /// <summary>
        /// Every order copies the host, user name and password from the destination locator, so all
        /// orders log into the same remote account.
        /// </summary>
        private static JobOrderWrapper[] CreateOrderForSingleFolderSource(AsperaLocator mainDest, IEnumerable<string> sources)
        {
            var order = new JobOrderWrapper();
            order.Sources.AddRange(sources);
            order.Dests.Add(mainDest.Path.LocalPath);
            order.Host = mainDest.Path.Host;
            order.UserName = mainDest.UserName;
            order.PassWord = mainDest.Password;
            return new[]{order};
        }

        /// <summary>
        /// Each folder gets its own order, holding only the folder path as its source.
        /// </summary>
        private static JobOrderWrapper[] CreateOrderForSourceFolder(ILocator media, AsperaLocator mainDest)
        {
            var order = new JobOrderWrapper();
            order.Sources.Add(media.Path.LocalPath);
            order.Dests.Add(mainDest.Path.LocalPath);
            order.Host = mainDest.Path.Host;
            order.UserName = mainDest.UserName;

            order.PassWord = mainDest.Password;
            return new[]{order};
        }
    }
}
