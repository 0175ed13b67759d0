/*
 * Runs the built service in a throwaway folder and reads back what it did. One
 * ConversionServerFixture process serves every test of the service collection on a free loopback
 * port. A test makes a ServiceRun, edits its Settings and Row, then calls Start, which copies the
 * executable, writes the edited config and table into the run folder and launches mono-service
 * there; the test then polls FilesIn and Log through WaitFor. Stop kills the process whose pid
 * mono-service wrote to the lock file, and Dispose stops it and deletes the folder. MakePdf and
 * MakeZip build inputs with Ghostscript and DotNetZip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace PDF2PDFACSFM.Tests
{
    /// <summary>
    /// The conversion server stand-in, started once for all tests on a free loopback port.
    /// </summary>
    public sealed class ConversionServerFixture : IDisposable
    {
        public readonly string Url;
        private readonly Process _server;

        public ConversionServerFixture()
        {
            int port = ServiceRun.FreePort();
            Url = "http://127.0.0.1:" + port + "/WSTService2";
            _server = Process.Start(new ProcessStartInfo("mono", "ConversionServer.exe " + Url) { UseShellExecute = false, WorkingDirectory = ServiceRun.Bin });
            // The server counts as up once a TCP connection to its port succeeds; if that takes
            // more than 20 seconds the fixture fails.
            Assert.True(ServiceRun.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, 20));
        }

        public void Dispose()
        {
            // xUnit creates this collection fixture once and disposes it after the collection's
            // last test, so one server process serves all runs.
            _server.Kill();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection don't run in parallel with each other, so the runs do not
    /// overlap on the shared server.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ConversionServerFixture>
    {
    }

    [Collection("service")]
    public abstract class ServiceTestBase
    {
        private readonly ConversionServerFixture _server;

        protected ServiceTestBase(ConversionServerFixture server)
        {
            _server = server;
        }

        // A run against the stand-in, or against a port where no server listens.
        protected ServiceRun NewRun(bool serverReachable = true)
        {
            // The unreachable URL uses a port that was free a moment ago, so connections there are
            // expected to fail.
            return new ServiceRun(serverReachable ? _server.Url : "http://127.0.0.1:" + ServiceRun.FreePort() + "/WSTService2");
        }
    }

    /// <summary>
    /// The built service in a folder of its own, started by mono-service as the README starts it,
    /// with the shipped settings and hot-folder table as the test edits them. HOME is the folder,
    /// so that Mono's registry is the run's own.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each run gets its own folder under the temp path, named by a new guid, so runs do not
        /// share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "PDF2PDFACSFM.Tests", Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public readonly DataTable HotFolders;
        private int _pid;

        public ServiceRun(string serviceUrl)
        {
            Directory.CreateDirectory(Folder);
            var shipped = new DataSet();
            // The table comes from the shipped HotFolders.xml, so columns a test leaves alone keep
            // their shipped values; Row is its first row.
            shipped.ReadXml(Path.Combine(Bin, "HotFolders.xml"));
            HotFolders = shipped.Tables[0];
            // Only ServiceUrl is preset; other keys keep the shipped config values unless a test
            // sets them.
            Settings["ServiceUrl"] = serviceUrl;
            // In and Errors exist from the start; Out and Archive are not made here.
            Directory.CreateDirectory(InFolder);
            Directory.CreateDirectory(PathOf("HotFolder/Errors"));
        }

        public DataRow Row { get { return HotFolders.Rows[0]; } }
        public string InFolder { get { return PathOf("HotFolder/In"); } }
        public string PathOf(string relative) { return Path.Combine(Folder, relative); }

        // The files below a folder of the run, by their paths in it.
        public string[] FilesIn(string relative)
        {
            string folder = PathOf(relative);
            // Each path is cut after the folder and its separator, then sorted; for example
            // Folder/HotFolder/Out/sub/b.pdf becomes sub/b.pdf, and a missing folder gives an
            // empty array.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray()
                : new string[0];
        }

        public string[] Log
        {
            get
            {
                string log = PathOf("PDF2PDFACSFM.log");
                // Read afresh on each access, so a WaitFor condition sees the lines the service
                // has appended since the last poll.
                return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            }
        }

        public void Start()
        {
            // The service resolves its table through its base directory, so the executable must
            // run from the run folder, beside the config and table written below.
            foreach (string file in new[] { "PDF2PDFACSFM.exe", "DotNetZip.dll" })
                File.Copy(Path.Combine(Bin, file), PathOf(file), true);
            var config = new XmlDocument();
            config.Load(Path.Combine(Bin, "PDF2PDFACSFM.exe.config"));
            foreach (var setting in Settings)
                ((XmlElement)config.SelectSingleNode("//appSettings/add[@key='" + setting.Key + "']")).SetAttribute("value", setting.Value);
            config.Save(PathOf("PDF2PDFACSFM.exe.config"));
            // The table is written here, so a test must change Row before calling Start.
            HotFolders.DataSet.WriteXml(PathOf("HotFolders.xml"));

            string lockFile = PathOf("service.lock");
            // Removing the old lock file means the wait below can only see the pid of this start,
            // which mono-service writes to the file given by -l.
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + Folder + " PDF2PDFACSFM.exe") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Folder;
            // After mono-service exits, the run waits up to 20 seconds for a non-empty lock file.
            Process.Start(start).WaitForExit();
            Assert.True(WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 20));
            _pid = int.Parse(File.ReadAllText(lockFile).Trim());
            // OnStart has then queued the waiting files and set the watchers.
            Thread.Sleep(2000);
        }

        // Stops the service as the README does; OnStop waits for the workers.
        public void Stop()
        {
            if (_pid == 0)
                return;
            // kill sends the default SIGTERM; the process counts as gone once its /proc entry
            // disappears, within 120 seconds at most.
            Process.Start("kill", _pid.ToString()).WaitForExit();
            Assert.True(WaitFor(() => !Directory.Exists("/proc/" + _pid), 120));
            // Clearing the pid makes a second Stop, such as the one in Dispose, do nothing.
            _pid = 0;
        }

        public void Dispose()
        {
            // Stopping first keeps the service from writing into the folder while it is deleted.
            Stop();
            Directory.Delete(Folder, true);
        }

        // A PDF of the given pages, written by Ghostscript.
        public static void MakePdf(string path, int pages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each page is one moveto, show and showpage group printing Page n, so pages 2 yields
            // two groups and a PDF with /Count 2.
            string pageText = string.Concat(Enumerable.Range(1, pages).Select(p => "72 700 moveto (Page " + p + ") show showpage "));
            var gs = Process.Start(new ProcessStartInfo("gs", "-q -dBATCH -dNOPAUSE -sDEVICE=pdfwrite -sOutputFile=\"" + path +
                                                              "\" -c \"/Helvetica findfont 24 scalefont setfont " + pageText + "\"") { UseShellExecute = false });
            gs.WaitForExit();
            // A Ghostscript failure fails the test here rather than surfacing later as a missing
            // conversion.
            Assert.Equal(0, gs.ExitCode);
        }

        // A ZIP of one-page PDFs; broken.pdf and entries of other types hold no PDF.
        public static void MakeZip(string path, params string[] entries)
        {
            // One one-page PDF is made beside the ZIP, its bytes are reused for every good entry,
            // and it is deleted afterwards.
            string pdf = path + ".tmp";
            MakePdf(pdf, 1);
            using (var zip = new ZipFile())
            {
                foreach (string entry in entries)
                {
                    // For example, entries r1.pdf, broken.pdf and notes.txt give one real PDF and
                    // two entries that hold the text no PDF.
                    if (entry == "broken.pdf" || !entry.EndsWith(".pdf"))
                        zip.AddEntry(entry, "no PDF");
                    else
                        zip.AddEntry(entry, File.ReadAllBytes(pdf));
                }
                zip.Save(path);
            }
            File.Delete(pdf);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Polls every 200 ms and returns false once the given seconds (60 by default) have
            // passed instead of throwing, so callers wrap it in Assert.True.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port; the listener closes at
            // once, so the port is known to be free only at that moment.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
