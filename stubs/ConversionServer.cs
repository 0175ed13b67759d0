// Stand-in for the remote conversion server, which can't be had here. It serves the
// IWSTService2 contract over BasicHttpBinding at the URL on its command line and hands the
// conversion to Ghostscript (pdfwrite with -dPDFA). Usage: mono ConversionServer.exe <url>
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Ionic.Zip;
using PDF2PDFACSFM.ServiceReference1;

namespace ConversionServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ConversionServer : IWSTService2
    {
        private const int Converting = 2, Done = 4, Failed = 6;

        private class ConversionJob
        {
            public volatile int Status = Converting;
            public byte[] Result;
        }

        private readonly ConcurrentDictionary<string, ConversionJob> _jobs = new ConcurrentDictionary<string, ConversionJob>();

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ConversionServer", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string input = Path.Combine(folder, "in.pdf");
            if (ext.ToUpper() == "ZIP")
                ExtractPdf(data, input);
            else
                File.WriteAllBytes(input, data);

            var job = new ConversionJob();
            string jobGuid = Guid.NewGuid().ToString();
            _jobs[jobGuid] = job;
            int pageCount = CountPages(input);
            if (pageCount > 0)
                Task.Run(() => ConvertToPdfA(job, folder, input, settingsName));
            else
            {
                job.Status = Failed;
                Directory.Delete(folder, true);
            }
            Console.WriteLine("{0}: {1} ({2}, {3} pages) as {4}", jobGuid, label, ext, pageCount, settingsName);
            return new JobResult { JobGuid = jobGuid, PageCount = pageCount };
        }

        public int GetStatus(string jobGuid)
        {
            ConversionJob job;
            return jobGuid != null && _jobs.TryGetValue(jobGuid, out job) ? job.Status : Failed;
        }

        public byte[] DownloadResult(string jobGuid, int resultIndex, bool nativePdf)
        {
            ConversionJob job;
            return jobGuid != null && _jobs.TryGetValue(jobGuid, out job) && job.Result != null ? job.Result : new byte[0];
        }

        // A package holds the PDF at its top and the files of its "$name$" folder beside it.
        private static void ExtractPdf(byte[] zipData, string pdfPath)
        {
            try
            {
                using (var zip = ZipFile.Read(new MemoryStream(zipData)))
                {
                    ZipEntry pdf = zip.FirstOrDefault(e => !e.IsDirectory && Path.GetExtension(e.FileName).ToLower() == ".pdf");
                    if (pdf == null)
                        return;
                    using (var output = File.Create(pdfPath))
                        pdf.Extract(output);
                }
            }
            catch (ZipException) { }
        }

        private static int CountPages(string pdfPath)
        {
            if (!File.Exists(pdfPath))
                return 0;
            string output;
            Ghostscript("-q -dNODISPLAY -dNOSAFER -dBATCH -c \"(" + pdfPath + ") (r) file runpdfbegin pdfpagecount = quit\"", out output);
            int pages;
            return int.TryParse(output.Trim().Split('\n').Last(), out pages) ? pages : 0;
        }

        // The profile names the PDF/A part: PDFA-1b, PDFA-2b or PDFA-3b.
        private static void ConvertToPdfA(ConversionJob job, string folder, string input, string profile)
        {
            Match part = Regex.Match(profile ?? "", @"^PDFA-([1-3])b$", RegexOptions.IgnoreCase);
            string output = Path.Combine(folder, "out.pdf");
            string ignored;
            if (part.Success && Ghostscript("-q -dPDFA=" + part.Groups[1].Value + " -dBATCH -dNOPAUSE -dPDFACompatibilityPolicy=1 -sColorConversionStrategy=RGB" +
                                            " -sDEVICE=pdfwrite -sOutputFile=\"" + output + "\" \"" + input + "\"", out ignored) && File.Exists(output))
            {
                job.Result = File.ReadAllBytes(output);
                job.Status = Done;
            }
            else
                job.Status = Failed;
            Directory.Delete(folder, true);
        }

        private static bool Ghostscript(string arguments, out string output)
        {
            var start = new ProcessStartInfo("gs", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var gs = Process.Start(start))
            {
                output = gs.StandardOutput.ReadToEnd();
                gs.WaitForExit();
                return gs.ExitCode == 0;
            }
        }

        public static void Main(string[] args)
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            var host = new ServiceHost(new ConversionServer(), new Uri(args[0]));
            host.AddServiceEndpoint(typeof(IWSTService2), binding, "");
            host.Open();
            Console.WriteLine("Conversion server stand-in at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
