/*
 * Tests the service's failure handling and logging end to end. Each test builds a ServiceRun,
 * drops files into its input folder, edits a setting or a column of the hot-folder row, starts the
 * service and then polls the log and the folders until the expected outcome shows or the wait runs
 * out. Failures come from a read-only input, a file that holds no PDF, a server URL on which
 * nothing listens, and an archive path below a plain file, which cannot be created, so the step's
 * retries can be timed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    // Jobs 7 and 8: failures and retries; the log.
    public class FailureAndLogTests : ServiceTestBase
    {
        public FailureAndLogTests(ConversionServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// The attribute is set before Start, so the file is already waiting when the service
        /// starts rather than being dropped into the watched folder later.
        /// </summary>
        private static void StartWithReadOnlyPdf(ServiceRun run)
        {
            string pdf = Path.Combine(run.InFolder, "locked.pdf");
            ServiceRun.MakePdf(pdf, 1);
            File.SetAttributes(pdf, FileAttributes.ReadOnly);
            run.Start();
        }

        [Fact]
        public void ReadOnlyPdfGoesToTheErrorsFolderAndIsLogged()
        {
            using (var run = NewRun(false))
            {
                StartWithReadOnlyPdf(run);

                // The line must carry both the ERROR keyword and the read-only text; afterwards
                // the file is expected in Errors and gone from In.
                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("ERROR") && line.Contains("The file is read-only"))));
                Assert.Equal(new[] { "locked.pdf" }, run.FilesIn("HotFolder/Errors"));
                Assert.Empty(run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void WithoutErrorsFolderReadOnlyAndUnconvertiblePdfsStayAndAreLogged()
        {
            using (var run = NewRun())
            {
                // Deleting Errors, which the ServiceRun constructor made, leaves the failed files
                // nowhere to go, so both are expected to stay in In, listed in sorted order.
                Directory.Delete(run.PathOf("HotFolder/Errors"));
                File.WriteAllText(Path.Combine(run.InFolder, "bad.pdf"), "no PDF");
                StartWithReadOnlyPdf(run);

                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("The folder does not exist:HotFolder/Errors"))));
                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("; ERROR;") && line.Contains("bad.pdf"))));
                Assert.Equal(new[] { "bad.pdf", "locked.pdf" }, run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void ConversionErrorMovesTheInputToTheErrorsFolder()
        {
            using (var run = NewRun())
            {
                // A text file named .pdf: ConversionServer counts 0 pages for it and marks its job
                // failed, which the service is expected to log as CONVERSION ERROR.
                File.WriteAllText(Path.Combine(run.InFolder, "bad.pdf"), "no PDF");
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("CONVERSION ERROR") && line.Contains("bad.pdf"))));
                Assert.Equal(new[] { "bad.pdf" }, run.FilesIn("HotFolder/Errors"));
                Assert.Empty(run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void UnreachableServerStopsTheJobAndIsLogged()
        {
            using (var run = NewRun(false))
            {
                // Two inputs, one of them a ZIP of two PDFs, so at least two connection errors are
                // expected, and both inputs must stay in In.
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "a.pdf"), 1);
                ServiceRun.MakeZip(Path.Combine(run.InFolder, "two.zip"), "r1.pdf", "r2.pdf");
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.Log.Count(line => line.Contains("ERROR") && line.Contains("No connection to the conversion server")) >= 2));
                Assert.Equal(new[] { "a.pdf", "two.zip" }, run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void FailedStepIsRetriedAfterWaitingTimeUpToMaxAttempts()
        {
            using (var run = NewRun())
            {
                // A plain file named blocker makes HotFolder/blocker/Archive impossible to create,
                // so any step that needs that folder fails on every attempt.
                File.WriteAllText(run.PathOf("HotFolder/blocker"), "");
                run.Row["PathToArchiveFolder"] = "HotFolder/blocker/Archive";
                run.Row["MaxAttempts"] = "3";
                run.Row["WaitingTime"] = "3";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "a.pdf"), 1);
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("; ERROR;"))));
                // Substring(1, 19) takes the 19 characters after the opening bracket of a log line
                // as its timestamp, parsed with the invariant culture.
                Func<string, DateTime> loggedAt = step => DateTime.Parse(run.Log.First(line => line.Contains(step)).Substring(1, 19), CultureInfo.InvariantCulture);
                // Three attempts with 3 seconds between them make two waits, about 6 seconds from
                // Copied to the final error, hence the range of 5 to 9 seconds.
                Assert.InRange((loggedAt("; ERROR;") - loggedAt("Copied")).TotalSeconds, 5, 9);
                // Only one ERROR line in total: the failed attempts before the last are not
                // expected to log an error.
                Assert.Single(run.Log, line => line.Contains("ERROR"));
                Assert.Equal(new[] { "a.pdf" }, run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void LogTypeOneKeepsOnlyErrors()
        {
            using (var run = NewRun())
            {
                // With LogType 1 and one good and one bad PDF, every remaining line must be the
                // conversion error of bad.pdf.
                run.Settings["LogType"] = "1";
                File.WriteAllText(Path.Combine(run.InFolder, "bad.pdf"), "no PDF");
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "good.pdf"), 1);
                run.Start();

                // Waiting for the good file's output as well ensures that its job has ended, so
                // its events would already be in the log if they were kept.
                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 1 && run.Log.Length > 0));
                Assert.All(run.Log, line => Assert.Contains("CONVERSION ERROR", line));
            }
        }

        [Fact]
        public void WithoutIsUsingLogNothingIsLogged()
        {
            using (var run = NewRun())
            {
                run.Settings["IsUsingLog"] = "false";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "good.pdf"), 1);
                run.Start();

                // An empty In shows the job ran; Log then reads the missing log file as an empty
                // array.
                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/In").Length == 0));
                Assert.Empty(run.Log);
            }
        }
    }
}
