using Advise.JobNotification;

namespace Fta.JobProcessors.Tests
{
    public class JobNotificationManagerTests : JobTestBase
    {
        [Theory]
        [InlineData(3600, false)]
        [InlineData(0, true)]
        public void SendsProgressNoMoreOftenThanTheSenderAsks(int frequency, bool progressSent)
        {
            Sender.RecommendedFrequency = frequency;

            Run(MakeJob(Local("out/"), Write("src/a.txt")));

            var progress = Sender.Sent.Where(n => n.Status == EState.JobProgression).ToList();
            Assert.Equal(EState.JobStarted, Sender.Sent.First().Status);
            Assert.Equal(EState.JobCompleted, Sender.Sent.Last().Status);
            Assert.Equal(progressSent, progress.Any());
            if (progressSent)
            {
                Assert.Contains("TransferCompletion=100", progress.Last().ToString());
            }
            // the completion is only set on progress notifications: the complete one reads it from them
            Assert.Contains("TransferCompletion=100", Sender.Sent.Last().ToString());
        }
    }
}
