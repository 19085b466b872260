/*
 * Holds the paths and remote credentials of one transfer order and turns them into an Aspera
 * JobOrder, with local source paths and remote destination paths on the destination host.
 */
using System;
using System.Collections.Generic;
using Aspera.Transfer;

// ReSharper disable InconsistentNaming

namespace Fta.JobProcessors.Aspera
{
    internal class JobOrderWrapper
    {
        public List<string> Sources { get; set; }

        public List<string> Dests { get; set; }

        public string Host { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }

        public JobOrderWrapper()
        {
            Sources = new List<string>();
            Dests = new List<string>();
        }

        /// <summary>
        /// Each call builds fresh source and destination locations from the current lists, so
        /// changes made to Sources before the call, such as pruning invalid files, are reflected.
        /// </summary>
        public JobOrder GetJobOrder(XferParams p)
        {
            return new JobOrder(GetSourceLocation(), GetDestLocation(), p);
        }

        private FileLocation GetSourceLocation()
        {
            var source = new LocalFileLocation();
            foreach (var path in Sources)
            {
                source.addPath(path);
            }
            return source;
        }

        private FileLocation GetDestLocation()
        {
            var dest = new RemoteFileLocation(Host, UserName, PassWord);
            foreach (var path in Dests)
            {
                dest.addPath(path);
            }
            return dest;
        }

        public int ComputeCount()
        {
            return Math.Max(Sources.Count, Dests.Count);
        }
    }
}
