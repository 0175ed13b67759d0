using System.IO;
using System.Linq;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ConversionServerFixture _server;

        public ServiceTests(ConversionServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ReadOnlyPdfGoesToTheErrorsFolderAndIsLogged()
        {
            using (var run = new ServiceRun("http://127.0.0.1:" + ServiceRun.FreePort() + "/WSTService2"))
            {
                string pdf = Path.Combine(run.InFolder, "locked.pdf");
                ServiceRun.MakePdf(pdf, 1);
                File.SetAttributes(pdf, FileAttributes.ReadOnly);
                run.Start();

                Assert.True(ServiceRun.WaitFor(() => File.Exists(run.PathOf("HotFolder/Errors/locked.pdf"))));
                Assert.False(File.Exists(pdf));
                Assert.True(ServiceRun.WaitFor(() => run.Log.Any(line => line.Contains("ERROR") && line.Contains("The file is read-only"))));
            }
        }

        [Fact]
        public void DroppedPdfsComeOutAsPdfA()
        {
            using (var run = new ServiceRun(_server.Url))
            {
                run.Start();
                foreach (string name in new[] { "first", "second" })
                    ServiceRun.MakePdf(Path.Combine(run.InFolder, name + ".pdf"), 2);

                Assert.True(ServiceRun.WaitFor(() => run.Log.Count(line => line.Contains("Deleted")) == 2));
                foreach (string name in new[] { "first", "second" })
                {
                    string text = File.ReadAllText(run.PathOf("HotFolder/Out/" + name + ".pdf"));
                    Assert.Contains("pdfaid:part='2'", text);
                    Assert.Contains("/Count 2", text);
                    Assert.True(File.Exists(run.PathOf("HotFolder/Archive/" + name + ".pdf")));
                    Assert.False(File.Exists(Path.Combine(run.InFolder, name + ".pdf")));
                    foreach (string step in new[] { "Copied", "Uploaded", "Downloaded", "Deleted" })
                        Assert.Contains(run.Log, line => line.Contains(name + ".pdf") && line.Contains(step));
                }
            }
        }
    }
}
