using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.ServiceProcess;
using PDF2PDFACSFM.Properties;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// The service: reads its settings and the hot-folder table, starts the dispatcher, queues
    /// the files already waiting and watches each input folder for new ones.
    /// </summary>
    public class PDF2PDFACSFMService : ServiceBase
    {
        private JobsDispatcher _dispatcher;
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public PDF2PDFACSFMService()
        {
            ServiceName = Resources.AppName;
        }

        protected override void OnStart(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            _dispatcher = new JobsDispatcher
            {
                ServiceUrl = settings["ServiceUrl"],
                UserName = settings["UserName"],
                Password = settings["Password"],
                NumThreads = Convert.ToInt32(settings["NumThreads"]),
                ProcessingTimeout = Convert.ToInt32(settings["ProcessingTimeout"]),
                IsUsingLog = Convert.ToBoolean(settings["IsUsingLog"]),
                LogPath = settings["LogPath"],
                LogType = Convert.ToInt32(settings["LogType"])
            };
            var hotFolders = new DataSet();
            hotFolders.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["HotFoldersTable"]));
            DataTable folders = hotFolders.Tables[0];

            _dispatcher.Start();
            _dispatcher.CreateJobs(folders);
            foreach (DataRow row in folders.Rows)
            {
                // A missing input folder can't be watched; the other rows still are.
                if (!Directory.Exists(row["PathToInputFolder"].ToString()))
                    continue;
                // With a trigger only the *.rd files start jobs; else every file that the filter names.
                string filter = row["UseTrigger"].ToString().ToLower() == "true" ? "*.rd" : row["Filter"] + ".*";
                var watcher = new FileSystemWatcher(row["PathToInputFolder"].ToString(), filter);
                watcher.IncludeSubdirectories = Convert.ToBoolean(row["ParseSubfolders"].ToString());
                DataRow folder = row;
                watcher.Created += (sender, e) => _dispatcher.CreateJobs(folder, e.FullPath);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
        }

        protected override void OnStop()
        {
            foreach (var watcher in _watchers)
                watcher.Dispose();
            _watchers.Clear();
            _dispatcher.Stop();
        }
    }
}
