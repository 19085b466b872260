using System.Globalization;
using System.Text.RegularExpressions;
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

            var job = MakeJob(Local("out/"), Write("src/a.txt", new string('x', 8 << 20)));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Run(job);
            var elapsed = watch.Elapsed;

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
            // 8 MB in less than the measured time: the rate in KB/s is at least 8192 / seconds
            var rate = Regex.Match(Sender.Sent.Last().ToString(), "ElapsedTransferrateOutput=([0-9.]+)").Groups[1].Value;
            Assert.True(double.Parse(rate, CultureInfo.InvariantCulture) >= 8192 / elapsed.TotalSeconds, rate + " KB/s in " + elapsed);
        }
    }
}
