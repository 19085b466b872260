/*
 * Plain data that describes a transfer job: an operation, sources and destinations, each holding
 * locators. Job and Dest statuses start as NoError, so both count as successful until other code
 * replaces the status.
 */
using Fta.Errors;
using Torbetor;

namespace Fta.Jobs
{
    public enum Operation
    {
        Copy,
        Move
    }

    public class Job
    {
        public string JobId { get; set; }
        public Source[] Sources { get; set; }
        public Dest[] Dests { get; set; }
        public Operation Operation { get; set; }
        public TorbetorStatus Status { get; set; } = new TorbetorStatus(XStatusCode.NoError);
    }

    public class Source
    {
        public ILocator[] Locators { get; set; }
        public bool WithDependencies { get; set; }
        public bool WithCompagnion { get; set; }
    }

    public class Dest
    {
        public enum ECollisionPolicy
        {
            Abort,
            Skip,
            Overwrite
        }

        public enum EFileErrorPolicy
        {
            Abort,
            AbortTransfer
        }

        public ILocator[] Locators { get; set; }
        public TorbetorStatus Status { get; set; } = new TorbetorStatus(XStatusCode.NoError);
        /// <summary>
        /// True only for code 0, which covers both NoError and its alias Success.
        /// </summary>
        public bool IsOk
        {
            get { return Status.InternalCode == XStatusCode.NoError; }
        }
        public ECollisionPolicy CollisionPolicy { get; set; }
        public EFileErrorPolicy FileErrorPolicy { get; set; }
    }
}
