/*
 * Tests of a conversion service run that hold PDFs back until a trigger file appears and that
 * unpack ZIP packages. Each test gets a ServiceRun from NewRun, puts files in its input folder,
 * changes settings before Start, and then polls the output folders and the log. Polling uses
 * WaitFor with a timeout, so tests go on as soon as the condition holds; only the trigger test
 * pauses for a fixed time.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    // Jobs 5 and 6: trigger files and ZIP packages.
    public class TriggerAndZipTests : ServiceTestBase
    {
        public TriggerAndZipTests(ConversionServerFixture server) : base(server)
        {
        }

        [Fact]
        public void PdfsWaitForTheTriggerWhichGoesAfterTheLastJob()
        {
            using (var run = NewRun())
            {
                run.Settings["NumThreads"] = "1";
                run.Row["UseTrigger"] = "true";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "a.pdf"), 1);
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "b.pdf"), 1);
                run.Start();
                // Out is still empty after three seconds, which shows the two PDFs are held while
                // no trigger file is present.
                Thread.Sleep(3000);
                Assert.Empty(run.FilesIn("HotFolder/Out"));

                string trigger = Path.Combine(run.InFolder, "go.rd");
                File.WriteAllText(trigger, "");
                // Out gets one file (the first of the held jobs) while the trigger still exists,
                // so the trigger is removed only after the jobs, not when they start.
                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 1, 30));
                Assert.True(File.Exists(trigger));
                Assert.True(ServiceRun.WaitFor(() => !File.Exists(trigger)));
                // Both held PDFs are converted by the single trigger.
                Assert.Equal(new[] { "a.pdf", "b.pdf" }, run.FilesIn("HotFolder/Out"));

                // A trigger with no PDF beside it is deleted at once.
                File.WriteAllText(trigger, "");
                Assert.True(ServiceRun.WaitFor(() => !File.Exists(trigger), 10));
            }
        }

        [Fact]
        public void ZipOfSeveralPdfsComesOutAsOnePdfEach()
        {
            using (var run = NewRun())
            {
                // The text file sits under a folder in the archive, next to the three PDFs.
                ServiceRun.MakeZip(Path.Combine(run.InFolder, "three.zip"), "r1.pdf", "r2.pdf", "r3.pdf", "$r1$/note.txt");
                ServiceRun.MakeZip(Path.Combine(run.InFolder, "one.zip"), "inside.pdf");
                run.Start();

                // Each ZIP logs one "Deleted" line, and the test uses the count of two to know
                // that both packages are done.
                Assert.True(ServiceRun.WaitFor(() => run.Log.Count(line => line.Contains("Deleted")) == 2));
                // A ZIP holding one PDF gives an output named after the ZIP, while a ZIP with
                // several PDFs gives one output per PDF, each under its own name.
                Assert.Equal(new[] { "one.pdf", "r1.pdf", "r2.pdf", "r3.pdf" }, run.FilesIn("HotFolder/Out"));
                Assert.Empty(run.FilesIn("HotFolder/In"));
                foreach (string package in new[] { "r1", "r2", "r3" })
                    Assert.Contains(run.Log, line => line.Contains("three.zip\\" + package + ".zip") && line.Contains("Uploaded"));
            }
        }

        [Fact]
        public void FailingPackageLeavesTheOutputFolder()
        {
            using (var run = NewRun())
            {
                // A file already in Out lets the test check that a failing package leaves earlier
                // output in place.
                Directory.CreateDirectory(run.PathOf("HotFolder/Out"));
                File.WriteAllText(run.PathOf("HotFolder/Out/earlier.pdf"), "");
                // The packages go in the order that the work folder lists them; here r1's comes first.
                ServiceRun.MakeZip(Path.Combine(run.InFolder, "mixed.zip"), "r1.pdf", "broken.pdf");
                run.Start();

                // The job's events are logged together when it ends.
                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("CONVERSION ERROR"))));
                Assert.Contains("earlier.pdf", run.FilesIn("HotFolder/Out"));
                // The output of broken.pdf is missing, and the whole ZIP goes to Errors rather
                // than the PDF alone.
                Assert.DoesNotContain("broken.pdf", run.FilesIn("HotFolder/Out"));
                Assert.Equal(new[] { "mixed.zip" }, run.FilesIn("HotFolder/Errors"));
            }
        }
    }
}
