using System.Configuration.Install;
using System.ServiceProcess;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// Entry point for the Windows service; it cannot be run as a console program.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{ 
				new PDF2PDFACSFMService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
