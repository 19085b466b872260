/*
 * Declares the factory that builds a processor from a job and its notification manager; the
 * contract class uses Code Contracts to state that CreateJobProcessor must not return null.
 */
using System.Diagnostics.Contracts;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;

namespace Fta.JobProcessors
{
    public interface IJobProcessorFactory
    {
        IJobProcessor CreateJobProcessor(Job job, IJobNotificationManager notificationManager); 
    }
    [ContractClass(typeof(JobProcessorFactoryContract))]
    internal abstract class JobProcessorFactoryContract : IJobProcessorFactory
    {
        public IJobProcessor CreateJobProcessor(Job job, IJobNotificationManager notificationManager)
        {
            Contract.Ensures(Contract.Result<IJobProcessor>() != null);
            return null;
        }
    }
}
