/*
 * Defines the single cancellable Process entry point that job processors share, plus an empty
 * abstract implementation of it.
 */
using System.Threading;
using Fta.Errors;

namespace Fta.JobProcessors
{
    public interface IJobProcessor
    {
        void Process(CancellationToken cancellationToken);
    }

    internal abstract class JobProcessorContract : IJobProcessor
    {
        public void Process(CancellationToken cancellationToken)
        {
        }
    }
}
