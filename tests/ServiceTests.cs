/*
 * Tests the service's basic run end to end. Two PDFs dropped after start must come out as two-page
 * PDF/A-2 files, with their inputs archived and removed and each step logged. A file already
 * waiting at start must be converted, job ids must carry on across a restart, and a stop during a
 * retry wait must leave the job's earlier events in the log.
 */
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    // Jobs 1 and 2: the service's start and stop, and the conversion of a dropped PDF.
    public class ServiceTests : ServiceTestBase
    {
        public ServiceTests(ConversionServerFixture server) : base(server)
        {
        }

        [Fact]
        public void DroppedPdfsComeOutAsPdfA()
        {
            using (var run = NewRun())
            {
                run.Start();
                // The files are made after Start, so they reach the service through its watcher
                // rather than at startup.
                foreach (string name in new[] { "first", "second" })
                    ServiceRun.MakePdf(Path.Combine(run.InFolder, name + ".pdf"), 2);

                // Two Deleted lines are taken to mean that both jobs have ended.
                Assert.True(ServiceRun.WaitFor(() => run.Log.Count(line => line.Contains("Deleted")) == 2));
                foreach (string name in new[] { "first", "second" })
                {
                    string text = File.ReadAllText(run.PathOf("HotFolder/Out/" + name + ".pdf"));
                    // The output is read as plain text: pdfaid:part='2' marks PDF/A part 2, and
                    // /Count 2 shows that both pages were kept.
                    Assert.Contains("pdfaid:part='2'", text);
                    Assert.Contains("/Count 2", text);
                    Assert.True(File.Exists(run.PathOf("HotFolder/Archive/" + name + ".pdf")));
                    Assert.False(File.Exists(Path.Combine(run.InFolder, name + ".pdf")));
                    foreach (string step in new[] { "Copied", "Uploaded", "Downloaded", "Deleted" })
                        Assert.Contains(run.Log, line => line.Contains(name + ".pdf") && line.Contains(step));
                }
            }
        }

        [Fact]
        public void WaitingFileIsQueuedAndJobIdsCarryOnAfterARestart()
        {
            using (var run = NewRun())
            {
                // A first row whose input folder is missing leaves the other rows working.
                DataRow missing = run.HotFolders.NewRow();
                // The copy differs only in UseTrigger and in an input folder that does not exist,
                // so OnStart sets no watcher for it.
                missing.ItemArray = run.Row.ItemArray;
                missing["UseTrigger"] = "true";
                missing["PathToInputFolder"] = "HotFolder/Missing";
                run.HotFolders.Rows.InsertAt(missing, 0);
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "waiting.pdf"), 1);
                run.Start();
                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("Deleted"))));
                run.Stop();

                // The restart reuses the same folder and files; waiting.pdf is expected to have ID
                // 1 and dropped.pdf, made after the restart, ID 2.
                run.Start();
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "dropped.pdf"), 1);
                Assert.True(ServiceRun.WaitFor(() => run.Log.Count(line => line.Contains("Deleted")) == 2));
                Assert.Contains(run.Log, line => line.Contains("; ID 1;") && line.Contains("waiting.pdf"));
                Assert.Contains(run.Log, line => line.Contains("; ID 2;") && line.Contains("dropped.pdf"));
            }
        }

        [Fact]
        public void StopLogsTheEventsOfAJobWaitingForItsRetry()
        {
            using (var run = NewRun())
            {
                // The blocker file keeps the archive folder from being created, so the job fails
                // and waits 60 seconds before its retry; Stop comes during that wait.
                File.WriteAllText(run.PathOf("HotFolder/blocker"), "");
                run.Row["PathToArchiveFolder"] = "HotFolder/blocker/Archive";
                run.Row["WaitingTime"] = "60";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "a.pdf"), 1);
                run.Start();
                run.Stop();

                // The Copied event must be in the log after the stop, even though the job never
                // finished.
                Assert.Contains(run.Log, line => line.Contains("a.pdf") && line.Contains("Copied"));
            }
        }
    }
}
