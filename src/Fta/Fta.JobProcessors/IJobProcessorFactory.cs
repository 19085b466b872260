using System.Diagnostics.Contracts;
using Fta.JobProcessors.Helpers;
using Fta.Jobs;

namespace Fta.JobProcessors
{
    public interface IJobProcessorFactory
    {
        IJobProcessor CreateJobProcessor(Job job, IJobNotificationManager sender); 
    }
    [ContractClass(typeof(JobProcessorFactoryContract))]
    internal abstract class JobProcessorFactoryContract : IJobProcessorFactory
    {
        public IJobProcessor CreateJobProcessor(Job job, IJobNotificationManager sender)
        {
            Contract.Ensures(Contract.Result<IJobProcessor>() != null);
            return null;
        }
    }
}
