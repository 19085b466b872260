using Fta.Errors;
using Fta.Jobs;

namespace Fta.JobProcessors.Tests
{
    public class AsperaJobProcessorTests : JobTestBase
    {
        [Fact]
        public void CopiesAFileAndAFolderToAFaspFolderWithoutShowingThePassword()
        {
            var a = Write("src/a.txt", "a");
            Write("src/dir/sub/b.txt", "b");

            var job = Run(MakeJob(Remote(), a, Local("src/dir")));

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.Equal("a", File.ReadAllText(Local("remote/a.txt")));
            Assert.Equal("b", File.ReadAllText(Local("remote/dir/sub/b.txt")));
            Assert.Contains("user:***@localhost", Sender.Sent[0].ToString());
            Assert.All(Sender.Sent, n => Assert.DoesNotContain("secret", n.ToString()));
        }

        [Fact]
        public void MoveDeletesTheSources()
        {
            var a = Write("src/a.txt");
            Write("src/dir/b.txt");
            var job = MakeJob(Remote(), a, Local("src/dir"));
            job.Operation = Operation.Move;

            Run(job);

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.True(File.Exists(Local("remote/a.txt")) && File.Exists(Local("remote/dir/b.txt")));
            Assert.False(File.Exists(a) || Directory.Exists(Local("src/dir")));
        }

        [Fact]
        public void SkippingFilesThatExistEndsFailedWithWarningNamingThemAndAMoveKeepsThem()
        {
            var a = Write("src/a.txt", "same");
            Write("remote/a.txt", "same");
            var job = MakeJob(Remote(), a);
            job.Dests[0].CollisionPolicy = Dest.ECollisionPolicy.Skip;
            job.Operation = Operation.Move;

            Run(job);

            Assert.Equal(XStatusCode.FailedWithtWarning, job.Status.InternalCode);
            Assert.Contains(a, job.Status.ExtraInfo);
            Assert.True(File.Exists(a));
        }

        [Fact]
        public void ACancelledMoveEndsJobCancelledWithACompletionAndKeepsItsSource()
        {
            var a = Write("src/a.txt");
            var job = MakeJob(Remote(), a);
            job.Operation = Operation.Move;

            Run(job, new CancellationToken(true));

            Assert.Equal(XStatusCode.JobCancelled, job.Status.InternalCode);
            Assert.Contains("ExitCode=" + (int)XStatusCode.JobCancelled, Sender.Sent.Last().ToString());
            Assert.True(File.Exists(a) && !File.Exists(Local("remote/a.txt")));
        }

        [Fact]
        public void AnInvalidParameterValueEndsParameterHasInvalidValue()
        {
            var job = Run(MakeJob(Remote("remote/?UdpPort=abc"), Write("src/a.txt")));

            Assert.Equal(XStatusCode.ParameterHasInvalidValue, job.Status.InternalCode);
            Assert.False(File.Exists(Local("remote/a.txt")));
        }

        [Theory]
        [InlineData(true, XStatusCode.FailedToFindInputFiles)]
        [InlineData(false, XStatusCode.CategoryTransferUnknownError)]
        public void AMissingSourceEndsInAnErrorNamingIt(bool withDependencies, XStatusCode expected)
        {
            var missing = Local("src/missing.mxf");
            var job = MakeJob(Remote(), missing);
            job.Sources[0].WithDependencies = withDependencies;
            job.Dests[0].FileErrorPolicy = Dest.EFileErrorPolicy.AbortTransfer;

            Run(job);

            Assert.Equal(expected, job.Status.InternalCode);
            Assert.Contains(missing, job.Status.ExtraInfo);
        }
    }
}
