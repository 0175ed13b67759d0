/*
 * Tests how the service names and places its output and which input files it picks, in what order.
 * Numbered sets one worker thread and a %COUNTER%_%ORIGNAME%.%ORIGEXT% template, so the counter in
 * each output name shows the order in which the files were handled. Each test then compares the
 * sorted file lists of Out, Archive and In.
 */
using System;
using System.IO;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    // Jobs 3 and 4: output names and folders; which files, in what order.
    public class NameAndSelectionTests : ServiceTestBase
    {
        public NameAndSelectionTests(ConversionServerFixture server) : base(server)
        {
        }

        private static ServiceRun Numbered(ServiceRun run)
        {
            run.Settings["NumThreads"] = "1";
            run.Row["UseTemplateForTheFileName"] = "true";
            run.Row["TemplateForTheFileName"] = "%COUNTER%_%ORIGNAME%.%ORIGEXT%";
            return run;
        }

        [Fact]
        public void TemplateNamesTheOutputAndSubfoldersAreMirrored()
        {
            using (var run = Numbered(NewRun()))
            {
                // With Counter 5, a.pdf is expected to get 5 and sub/b.pdf 6.
                run.Row["TemplateForTheFileName"] = "%JOB_NAME%_%COUNTER%_%ORIGNAME%_%PROFILE%_%DATE%.%ORIGEXT%";
                run.Row["Counter"] = "5";
                run.Row["KindOfSort"] = "1";
                run.Row["ParseSubfolders"] = "true";
                run.Row["KeepSubfolderStructure"] = "true";
                run.Row["KeepSubfolderStructureForArchive"] = "true";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "a.pdf"), 1);
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "sub", "b.pdf"), 1);
                run.Start();

                // %DATE% is expected as the local date in yyyy.MM.dd form.
                string date = DateTime.Now.ToString("yyyy.MM.dd");
                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 2));
                // %JOB_NAME% and %PROFILE% take the shipped row's values, PDFA and PDFA-2b; sub/
                // is kept in Out through KeepSubfolderStructure and in Archive through
                // KeepSubfolderStructureForArchive.
                Assert.Equal(new[] { "PDFA_5_a_PDFA-2b_" + date + ".pdf", "sub/PDFA_6_b_PDFA-2b_" + date + ".pdf" }, run.FilesIn("HotFolder/Out"));
                Assert.Equal(new[] { "a.pdf", "sub/b.pdf" }, run.FilesIn("HotFolder/Archive"));
            }
        }

        [Fact]
        public void WithoutSubfolderStructureAllGoIntoTheExpandedOutputFolder()
        {
            using (var run = NewRun())
            {
                run.Row["ParseSubfolders"] = "true";
                // %JOB_NAME% in the output path is expected to expand to the folder PDFA; with
                // KeepSubfolderStructure left as shipped, b.pdf lands at the top of PDFA and of
                // Archive.
                run.Row["PathToOutputFolder"] = "HotFolder/Out/%JOB_NAME%";
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "sub", "b.pdf"), 1);
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 1));
                Assert.Equal(new[] { "PDFA/b.pdf" }, run.FilesIn("HotFolder/Out"));
                Assert.Equal(new[] { "b.pdf" }, run.FilesIn("HotFolder/Archive"));
            }
        }

        [Fact]
        public void FilterAndModifiedDateSelectAndNamesSortDescending()
        {
            using (var run = Numbered(NewRun()))
            {
                // Filter in* selects in_a, in_b and in_old but not other; ModifiedFrom then drops
                // in_old, whose write time is set years earlier, so two jobs run and two files
                // stay in In.
                run.Row["Filter"] = "in*";
                run.Row["SelectModifiedFrom"] = "true";
                run.Row["ModifiedFrom"] = "2025-01-01T00:00:00";
                run.Row["KindOfSort"] = "1";
                // Descending name order gives in_b counter 1 and in_a counter 2.
                run.Row["Ascending"] = "false";
                foreach (string name in new[] { "in_a", "in_b", "in_old", "other" })
                    ServiceRun.MakePdf(Path.Combine(run.InFolder, name + ".pdf"), 1);
                File.SetLastWriteTime(Path.Combine(run.InFolder, "in_old.pdf"), new DateTime(2020, 1, 1));
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 2));
                Assert.Equal(new[] { "1_in_b.pdf", "2_in_a.pdf" }, run.FilesIn("HotFolder/Out"));
                Assert.Equal(new[] { "in_old.pdf", "other.pdf" }, run.FilesIn("HotFolder/In"));
            }
        }

        [Fact]
        public void CreatedDateSelectsAndModificationTimeSortsAscending()
        {
            using (var run = Numbered(NewRun()))
            {
                // Only new.pdf keeps a current time; the test expects it to fall outside the
                // CreatedTo bound and stay in In while x, y and z pass.
                run.Row["SelectCreatedTo"] = "true";
                run.Row["CreatedTo"] = "2025-01-01T00:00:00";
                // The write times put y first, then z, then x; the shipped row's sort is expected
                // to number them 1_y, 2_z, 3_x, which differs from the name order x, y, z.
                var times = new[] { new DateTime(2020, 1, 3), new DateTime(2020, 1, 1), new DateTime(2020, 1, 2) };
                for (int i = 0; i < 3; i++)
                {
                    string pdf = Path.Combine(run.InFolder, "xyz"[i] + ".pdf");
                    ServiceRun.MakePdf(pdf, 1);
                    File.SetLastWriteTime(pdf, times[i]);
                }
                ServiceRun.MakePdf(Path.Combine(run.InFolder, "new.pdf"), 1);
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => run.FilesIn("HotFolder/Out").Length == 3));
                Assert.Equal(new[] { "1_y.pdf", "2_z.pdf", "3_x.pdf" }, run.FilesIn("HotFolder/Out"));
                Assert.Equal(new[] { "new.pdf" }, run.FilesIn("HotFolder/In"));
            }
        }
    }
}
