using Fta.JobProcessors.Aspera;

namespace Fta.JobProcessors.Tests
{
    public class JobProcessorFactoryTests : JobTestBase
    {
        [Theory]
        [InlineData(false, typeof(SourceStreamJobProcessor))]
        [InlineData(true, typeof(AsperaJobProcessor))]
        public void ChoosesTheProcessorByDestination(bool remote, Type expected)
        {
            var job = MakeJob(remote ? Remote() : Local("out/"), Write("src/a.txt"));

            Assert.IsType(expected, Create(job));
        }

        [Theory]
        [InlineData("no source", typeof(ArgumentException))]
        [InlineData("no destination", typeof(ArgumentException))]
        [InlineData("two sources", typeof(NotImplementedException))]
        [InlineData("two destinations", typeof(NotImplementedException))]
        [InlineData("two destination locators", typeof(NotImplementedException))]
        [InlineData("remote source", typeof(NotImplementedException))]
        [InlineData("files in two folders", typeof(NotImplementedException))]
        [InlineData("folder to a local folder", typeof(NotImplementedException))]
        [InlineData("folder onto a file", typeof(NotImplementedException))]
        [InlineData("two files onto a file", typeof(NotImplementedException))]
        [InlineData("companions onto a file", typeof(NotImplementedException))]
        public void RefusesAJobThatValidationRejects(string refused, Type expected)
        {
            var a = Write("src/a.txt");
            var job = MakeJob(Local("out/"), a);
            switch (refused)
            {
                case "no source": job.Sources = new Jobs.Source[0]; break;
                case "no destination": job.Dests = null; break;
                case "two sources": job.Sources = new[] { job.Sources[0], job.Sources[0] }; break;
                case "two destinations": job.Dests = new[] { job.Dests[0], job.Dests[0] }; break;
                case "two destination locators": job.Dests[0].Locators = new[] { Locator(Local("out/")), Locator(Local("other/")) }; break;
                case "remote source": job.Sources[0].Locators = new[] { Locator(Remote("src/a.txt")) }; break;
                case "files in two folders": job = MakeJob(Local("out/"), a, Write("other/b.txt")); break;
                case "folder to a local folder": job = MakeJob(Local("out/"), Local("src")); break;
                case "folder onto a file": job = MakeJob(Remote("remote/x"), Local("src")); break;
                case "two files onto a file": job = MakeJob(Local("out/x"), a, Write("src/b.txt")); break;
                case "companions onto a file": job = MakeJob(Local("out/x"), a); job.Sources[0].WithCompagnion = true; break;
            }

            Assert.Throws(expected, () => Create(job));
        }
    }
}
