using Fta.Errors;
using Fta.Jobs;

namespace Fta.JobProcessors.Tests
{
    public class SourceStreamJobProcessorTests : JobTestBase
    {
        [Fact]
        public void CopiesTwoFilesIntoAFolderByteForByte()
        {
            var a = Write("src/a.bin", "first");
            var b = Write("src/b.bin", "second file");

            var job = Run(MakeJob(Local("out/"), a, b));

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Local("out/a.bin")));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Local("out/b.bin")));
        }

        [Fact]
        public void MovesAFileOntoALocalFile()
        {
            var a = Write("src/a.txt", "moved");
            var job = MakeJob(Local("out/b.txt"), a);
            job.Operation = Operation.Move;

            Run(job);

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.False(File.Exists(a));
            Assert.Equal("moved", File.ReadAllText(Local("out/b.txt")));
        }

        [Theory]
        [InlineData(Dest.ECollisionPolicy.Abort, XStatusCode.CategoryTransferUnknownError, "old")]
        [InlineData(Dest.ECollisionPolicy.Skip, XStatusCode.NoError, "old")]
        [InlineData(Dest.ECollisionPolicy.Overwrite, XStatusCode.NoError, "new")]
        public void AppliesTheCollisionPolicyToAFileThatExists(Dest.ECollisionPolicy policy, XStatusCode expected, string content)
        {
            var existing = Write("out/a.txt", "old");
            var source = Write("src/a.txt", "new");
            var job = MakeJob(Local("out/"), source);
            job.Dests[0].CollisionPolicy = policy;
            job.Operation = Operation.Move;

            Run(job);

            Assert.Equal(expected, job.Status.InternalCode);
            Assert.Equal(content, File.ReadAllText(existing));
            Assert.Equal(expected != XStatusCode.NoError, File.Exists(source));
            Assert.Contains("ExitCode=" + (int)expected, Sender.Sent.Last().ToString());
        }

        [Fact]
        public void ACancelledMoveEndsCancelledAndKeepsItsSource()
        {
            var job = MakeJob(Local("out/"), Write("src/a.txt"));
            job.Operation = Operation.Move;

            Run(job, new CancellationToken(true));

            Assert.Equal(XStatusCode.Cancelled, job.Status.InternalCode);
            Assert.False(File.Exists(Local("out/a.txt")));
            Assert.True(File.Exists(Local("src/a.txt")));
        }

        [Fact]
        public void CopiesTheDependenciesTheMediaToolFinds()
        {
            var clip = Write("src/clip.mxf");
            Write("src/clip.wav");
            Write("src/clip.idx");
            Write("src/other.wav");
            var job = MakeJob(Local("out/"), clip);
            job.Sources[0].WithDependencies = true;

            Run(job);

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.Equal(new[] { "clip.idx", "clip.mxf", "clip.wav" }, Directory.GetFiles(Local("out")).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void CopiesTheCompanionFiles()
        {
            var clip = Write("src/clip.mxf");
            Write("src/clip.mxf.xmp");
            Write("src/clip.xml");
            Write("src/clip.wav");
            var job = MakeJob(Local("out/"), clip);
            job.Sources[0].WithCompagnion = true;

            Run(job);

            Assert.Equal(XStatusCode.NoError, job.Status.InternalCode);
            Assert.Equal(new[] { "clip.mxf", "clip.mxf.xmp", "clip.xml" }, Directory.GetFiles(Local("out")).Select(Path.GetFileName).Order());
        }

        [Theory]
        [InlineData("empty.mxf", false)]
        [InlineData("empty.txt", true)]
        public void AFileTheMediaToolCannotAnalyseIsCopiedAloneOnlyWhenItsExtensionIsNotAMediaOne(string name, bool copied)
        {
            var job = MakeJob(Local("out/"), Write("src/" + name, ""));
            job.Sources[0].WithDependencies = true;

            Run(job);

            Assert.Equal(copied, job.Status.InternalCode == XStatusCode.NoError);
            Assert.Equal(copied, File.Exists(Local("out/" + name)));
        }
    }
}
