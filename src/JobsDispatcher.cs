/*
 * Collects PDF and ZIP input files from configured folders into a shared dictionary of jobs keyed
 * by input path, and runs them on worker threads that talk to a WCF service client. Start loads
 * the last job id from the registry, sets the certificate callback, builds the static Client and
 * starts CollectFiles, which spawns NumThreads ProcessJobs workers and waits for them. The
 * CreateJobs overloads fill _jobs, either from a table of folder settings or from one row and one
 * file; trigger (.rd) files are recorded in _employerFiles and deleted once no job refers to them.
 * Workers claim jobs through GetNextJob, run one step, then remove, reschedule or log each job.
 * Stop sets shouldStop, waits for the collector and clears _jobs. _jobs is also the lock object
 * for job state, while Counters, _errors and _employerFiles are each locked on their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IO;
using System.ServiceModel;
using Ionic.Zip;
using PDF2PDFACSFM.Properties;
using PDF2PDFACSFM.ServiceReference1;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// Owns the job table and the threads; one instance drives one Start/Stop cycle, but Client and
    /// the saved proxy are static and so shared by all instances.
    /// </summary>
    public class JobsDispatcher
    {
        public bool IsUsingLog { get; set; }
        public string LogPath { get; set; }
        public int LogType { get; set; }

        /// <summary>
        /// Zero by default, which the getter turns into a single worker thread.
        /// </summary>
        private int _numThreads = 0;
        public int NumThreads
        {
            get 
            {
                // Any non-positive value means one worker, so a setting of 0 or -2 still starts
                // exactly one ProcessJobs thread.
                if (_numThreads > 0)
                    return _numThreads;
                return 1;
            }
            set 
            {
                _numThreads = value;
            }
        }

        public int ProcessingTimeout { get; set; }
        public string ServiceUrl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Built once by InitClient, because it only builds when this is null, and handed to every
        /// job in GetNextJob.
        /// </summary>
        internal static WSTService2Client Client;

        // ---------------------
        // JOBS
        // --------------------
        // Information about jobs:

        // Contains all jobs including information about jobs. 
        private Dictionary<string, Job> _jobs = new Dictionary<string, Job>();
        //  Contain all counters of jobs.
        public Dictionary<string, int> Counters = new Dictionary<string, int>();
        // Where it writes logs.
        private List<string> _errors = new List<string>();
        // Contains all triggerFiles. 
        private Dictionary<string, EmployerFile> _employerFiles = new Dictionary<string, EmployerFile>();

        // ---------------------
        // THREADS
        // --------------------
        // The flow is collecting the files.
        private Thread collectFilesThread;
        // Says if it should stop all the flows.
        private bool shouldStop;

        // ---------------------
        // TRIGGER
        // --------------------
        // Add the triggerFiles to dictionary _employerFiles
        private void RegisterEmployerFile(string path)
        {
            try
            {
                // Any exception is swallowed, including the duplicate-key error from Add, so
                // registering the same path twice keeps the first entry and its time stamp.
                var temp = new EmployerFile(path, File.GetLastWriteTime(path));
                lock (_employerFiles)
                {
                    _employerFiles.Add(path, temp);
                }
            }
            catch { }
        }

        // Delete the triggerFiles from dictionary _employerFiles
        private void DeleteEmployerFile(string path)
        {
            // A blank path, which is what jobs without a trigger carry, or a file already gone
            // makes this a no-op.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // The check and the delete run under the _jobs lock so no job for this trigger can
                // be added in between; Monitor locks are reentrant, so CreateJobs can call this
                // while it already holds _jobs.
                lock (_jobs)
                {
                    // The trigger goes only when no job still points to it: with two pending PDFs
                    // of one trigger, finishing the first leaves the file and finishing the second
                    // deletes it.
                    if (!_jobs.Any(x => x.Value != null && x.Value.PathTriggerFile == path))
                    {
                        try
                        {
                            // Resets attributes such as read-only first, so that File.Delete does
                            // not refuse the file.
                            File.SetAttributes(path, FileAttributes.Normal);
                            File.Delete(path);
                            lock (_employerFiles)
                            {
                                // Reached only after the delete succeeded; if it throws, the
                                // trigger stays registered and on disk.
                                _employerFiles.Remove(path);
                            }
                        }
                        catch { }
                    }
                }
            }
        }


        // ---------------------
        // LOGS
        // --------------------
        // Take all errors and return this in the form of array of strings. 
        public string[] GetErrors()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while workers keep
            // appending.
            lock (_errors)
                return _errors.ToArray();
        }

        // Get "shouldStop" fields
        public bool GetShouldStop
        {
            get { return shouldStop; }
        }


        // Check if this zip file contains more than one PDF
        public static bool IsMultiplePdf(string pathZip)
        {
            // A blank path, a non-.zip extension or a missing file all give false without opening
            // anything; exceptions from reading the archive are not caught here.
            int countPdf = 0;
            if (!string.IsNullOrWhiteSpace(pathZip))
                if (Path.GetExtension(pathZip).ToLower() == ".zip")
                    if (File.Exists(pathZip))
                        using (ZipFile zip = ZipFile.Read(pathZip))
                        {
                            foreach (ZipEntry entry in zip)
                            {
                                // Extensions are compared in lower case and the loop returns at
                                // the second PDF: entries a.pdf, b.txt, C.PDF give true on C.PDF
                                // without reading further.
                                if (Path.GetExtension(entry.FileName).ToLower() == ".pdf")
                                    countPdf++;
                                if (countPdf > 1)
                                    return true;
                            }
                        }
            return false;
        }

        // Returns next job for processing
        internal Job GetNextJob()
        {
            // The whole search runs under the _jobs lock, so two workers can never claim the same
            // job; the first eligible job in dictionary enumeration order wins.
            lock (_jobs)
            {
                foreach (Job job in _jobs.Values)
                {
                    if (!job.Working)
                    {
                        // A job is eligible if it was never tried, or if its retry time set by
                        // ProcessJobs has passed.
                        if ((job.CountAttempts > 0 && job.AllowedStartTime <= DateTime.Now) || job.CountAttempts == 0)
                        {
                            // Jobs whose attempts are used up or that are stopped stay in _jobs
                            // but are never handed out again.
                            if (job.CountAttempts < job.MaxAttempts && job.Status != Job.JobStatus.stopped)
                            {
                                // -1 marks a counter not yet assigned, so a job takes a number
                                // only once, even across retries: with Counters["A"] = 5 this job
                                // gets 5 and the next job of A gets 6. The lock order here is
                                // _jobs, then Counters.
                                if (job.Template.Contains("%COUNTER%") && job.Counter == -1)
                                    lock (Counters)
                                    {
                                        job.Counter = Counters[job.JobName];
                                        Counters[job.JobName] += 1;
                                    }
                                // An Id of 0 means none yet; the value comes from ProcessId.Id,
                                // which Start loads from the registry.
                                if (job.Id == 0)
                                    job.Id = ProcessId.Id;
                                // Marked as claimed while still under the lock; ProcessJobs clears
                                // the flag after its bookkeeping.
                                job.Working = true;
                                job.Client = Client;
                                return job;
                            }  
                        }
                    }
                }
                // Null when nothing is eligible; ProcessJobs then sleeps and asks again.
                return null;
            }
        }

        // Deletes job from list of jobs
        internal void RemoveJob(Job job)
        {
            lock (_jobs)
            {
                // Jobs are keyed by input path; removing a key that is already gone does nothing.
                _jobs.Remove(job.InFile);
            }
        }

        // Starts flows of processing 
        public void Start()
        {
            // Delete all temp files
            string tempFolder = Path.Combine(Path.GetTempPath(), "GalviVel", Resources.AppName);
            // Deletion failures are swallowed so that startup continues.
            if (Directory.Exists(tempFolder))
                try
                {
                    Directory.Delete(tempFolder);
                }
                catch { }

            // CreateSubKey opens the key, or creates it, under the current user; CollectFiles
            // writes LastJobID back to the same key after all workers end.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                // A missing LastJobID value gives 1.
                ProcessId.Id = Convert.ToInt32(key.GetValue("LastJobID", 1));
            }

            // If trying to connect to the remote server using SSL, then validate certificate using callback
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertValidation);

            // Create client
            InitClient();

            // The collector copies the caller's cultures, and each worker copies them from the
            // collector, so all threads format dates and numbers alike.
            collectFilesThread = new Thread(CollectFiles);
            collectFilesThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            collectFilesThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            collectFilesThread.Start();
        }

        /// <summary>
        /// Does nothing once Client exists, so changed credentials, URL or proxy settings take
        /// effect only after Client is reset to null.
        /// </summary>
        public void InitClient()
        {
            try
            {
                if (Client == null)
                {
                    string endpointName = "basicHttpBindingSSL_IWSTService2";
                    bool useCredentials = true;
                    // Only when both user name and password are empty does the plain binding
                    // without credentials get used; if just one is empty, the SSL binding with
                    // credentials is still chosen.
                    if (String.IsNullOrEmpty(this.UserName) && String.IsNullOrEmpty(this.Password))
                    {
                        endpointName = "basicHttpBinding_IWSTService2";
                        useCredentials = false;
                    }

                    bool enable;
                    bool bypass;
                    string address;
                    // Also replaces WebRequest.DefaultWebProxy for the whole process.
                    SetupProxy(out enable, out address, out bypass);
                    Client = new WSTService2Client(endpointName);
                    // ServiceUrl overrides the address in the configured endpoint; a null or
                    // malformed URL throws and ends in the handler below.
                    Client.Endpoint.Address = new EndpointAddress(this.ServiceUrl);
                    // Failures while applying the proxy are swallowed, so the client is still
                    // created.
                    if (enable)
                    {
                        try
                        {
                            var bind = Client.Endpoint.Binding as BasicHttpBinding;
                            if (bind != null)
                            {
                                // ProxyAddress only takes effect when UseDefaultWebProxy is false;
                                // enable is true here, so this sets it to false.
                                bind.UseDefaultWebProxy = !enable;
                                bind.ProxyAddress = new Uri(address);
                                bind.BypassProxyOnLocal = bypass;
                            }
                        }
                        catch { }
                    }

                    // Credentials are set only for the SSL endpoint chosen above.
                    if (useCredentials)
                    {
                        Client.ClientCredentials.UserName.UserName = this.UserName;
                        Client.ClientCredentials.UserName.Password = this.Password;
                    }
                }
            }
            catch (Exception excep)
            {
                // Resetting Client to null lets a later call try again; the error is logged and
                // then rethrown as an ArgumentException carrying the message and stack trace.
                Client = null;
                var log = new Log();
                log.AddRecord(LogPath,
                                  "[" + DateTime.Now.ToString() +
                                  "]; Initclient:" + excep.Message + ". " + excep.StackTrace);
                throw new ArgumentException("Initclient:" + excep.Message + ". " + excep.StackTrace);
            }
        }

        /// <summary>
        /// Holds the process default proxy as found on the first call, so turning the proxy off
        /// later restores it instead of keeping a custom one.
        /// </summary>
        private static IWebProxy defaultWebProxy = null;

        private static void SetupProxy(out bool enabled, out string address, out bool bypass)
        {
            if (defaultWebProxy == null)
                defaultWebProxy = WebRequest.DefaultWebProxy;
            bool useDefAuth = false;
            address = "";
            enabled = false;
            bypass = false;
            string user = "", pass = "";
            // The defaults above are overwritten here, because GetProxySettings assigns every out
            // value.
            GetProxySettings(out enabled, out address, out useDefAuth, out user, out pass, out bypass);

            if (enabled)
            {
                var proxy = new WebProxy(address);
                proxy.BypassProxyOnLocal = bypass;
                proxy.UseDefaultCredentials = useDefAuth;
                // Explicit credentials are used only when default authentication is off.
                if (!useDefAuth)
                    proxy.Credentials = new NetworkCredential(user, pass);
                // A process-wide setting that affects every WebRequest made after this call.
                WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                WebRequest.DefaultWebProxy = defaultWebProxy;
            }
        }

        /// <summary>
        /// Each flag is true only when its registry string equals "true" in any case; other text, a
        /// non-string value (the as cast gives null) or a missing value gives false or "".
        /// </summary>
        internal static void GetProxySettings(out bool enable, out string address, out bool useDefAuth, out string user, out string pass, out bool bypass)
        {
            enable = false;
            useDefAuth = true;
            user = pass = "";
            address = "";
            bypass = false;
            // Registry.GetValue returns the given default when only the value name is missing, but
            // null when the key itself is missing.
            var b = (Microsoft.Win32.Registry.GetValue(
                    String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                    "ProxyEnabled", "false") as string);
            enable = !string.IsNullOrEmpty(b) && b.ToLower() == "true";
            b = (Microsoft.Win32.Registry.GetValue(
                String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                "ProxyDefAuth", "true") as string);
            // So if the key exists but has no ProxyDefAuth value, default authentication is on; if
            // the key does not exist at all, it is off.
            useDefAuth = !string.IsNullOrEmpty(b) && b.ToLower() == "true";
            b = (Microsoft.Win32.Registry.GetValue(
                String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                "ProxyAddress", "") as string);
            address = !string.IsNullOrEmpty(b) ? b : "";
            b = (Microsoft.Win32.Registry.GetValue(
                String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                "ProxyUser", "") as string);
            user = !string.IsNullOrEmpty(b) ? b : "";
            b = (Microsoft.Win32.Registry.GetValue(
                String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                "ProxyPassword", "") as string);
            pass = !string.IsNullOrEmpty(b) ? b : "";
            b = (Microsoft.Win32.Registry.GetValue(
                String.Format("HKEY_CURRENT_USER\\Software\\GalviVel\\{0}", Resources.AppName),
                "ProxyByPass", "false") as string);
            bypass = !string.IsNullOrEmpty(b) && b.ToLower() == "true";
        }
    
        private static bool RemoteCertValidation(object sender, X509Certificate certificate, X509Chain chain,
                                      SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when no SSL policy errors were reported, so a name
            // mismatch or an untrusted chain fails the connection. The callback is set on
            // ServicePointManager, so it applies to the whole process.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        // Call to this function will stop the working of all threads in this assembly
        public void Stop()
        {
            // Workers read this flag on each loop pass; the collector returns once every worker
            // has ended.
            shouldStop = true;
            if (collectFilesThread != null)
                while (collectFilesThread.IsAlive) { Thread.Sleep(100); }
            // Cleared only after all threads have ended, so no worker can still be holding a job.
            lock (_jobs) { _jobs.Clear(); }
        }


        // Starts the processing threads, waits for them to finish and saves the last job id.
        private void CollectFiles()
        {
            // One ProcessJobs thread per NumThreads, which is at least 1.
            Thread[] jobThreads = new Thread[NumThreads];
            for (int i = 0; i < NumThreads; i++)
            {
                jobThreads[i] = new Thread(ProcessJobs);
                jobThreads[i].CurrentCulture = Thread.CurrentThread.CurrentCulture;
                jobThreads[i].CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                jobThreads[i].Start();
            }
            // Polls every 500 ms and stops at the first live thread it finds; it exits only when
            // none are alive.
            while (true)
            {
                bool isFinished = true;
                for (int i = 0; i < NumThreads; i++)
                {
                    if (jobThreads[i].IsAlive)
                    {
                        isFinished = false;
                        break;
                    }    
                }
                if (isFinished)
                    break;
                Thread.Sleep(500);
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                // Saved after all workers have ended, so the next Start continues numbering from
                // this value.
                key.SetValue("LastJobID", ProcessId.NextId);
            }
        }

        /// <summary>
        /// Scans every configured folder while holding the _jobs lock the whole time, so workers
        /// wait in GetNextJob until the scan ends. New jobs are gathered in newJobs and merged at
        /// the end, so a value in any row that Convert cannot parse throws out of the method, and
        /// no new job from earlier rows is added.
        /// </summary>
        public void CreateJobs(DataTable folders)
        {
            
            if (folders != null)
            {
                lock (_jobs)
                {
                    Dictionary<string, Job> newJobs = new Dictionary<string, Job>();
                    for (int i = 0; i < folders.Rows.Count; i++)
                    {
                        string pathToInputFolder = folders.Rows[i]["PathToInputFolder"].ToString();
                        // Convert.ToBoolean accepts only "True" or "False" in any case and throws
                        // on anything else.
                        bool keepSubfolderStructure = Convert.ToBoolean(folders.Rows[i]["KeepSubfolderStructure"].ToString());
                        string pathToOutputFolder = folders.Rows[i]["PathToOutputFolder"].ToString();
                        bool parseSubfolders = Convert.ToBoolean(folders.Rows[i]["ParseSubfolders"].ToString());
                        // Each row filter becomes two patterns, one for PDFs and one for ZIPs:
                        // Filter "inv*" gives "inv*.pdf,inv*.zip".
                        string filter = folders.Rows[i]["Filter"].ToString() + ".pdf," + folders.Rows[i]["Filter"].ToString() + ".zip";
                        string jobName = folders.Rows[i]["JobName"].ToString();
                        int kindOfSort = Convert.ToInt32(folders.Rows[i]["KindOfSort"].ToString());
                        bool ascending = Convert.ToBoolean(folders.Rows[i]["Ascending"].ToString());
                        bool useArchiveFolder = Convert.ToBoolean(folders.Rows[i]["UseArchiveFolder"].ToString());
                        string pathToArchiveFolder = folders.Rows[i]["PathToArchiveFolder"].ToString();
                        bool keepSubfolderStructureForArchive = Convert.ToBoolean(folders.Rows[i]["KeepSubfolderStructureForArchive"].ToString());
                        bool useTemplateForTheFileName = Convert.ToBoolean(folders.Rows[i]["UseTemplateForTheFileName"].ToString());
                        string templateForTheFileName = folders.Rows[i]["TemplateForTheFileName"].ToString();
                        string pathToErrorsFolder = folders.Rows[i]["PathToErrorsFolder"].ToString();
                        int maxAttempts = Convert.ToInt32(folders.Rows[i]["MaxAttempts"].ToString());
                        int waitingTime = Convert.ToInt32(folders.Rows[i]["WaitingTime"].ToString());
                        string profile = folders.Rows[i]["Profile"].ToString();


                        int counter = Convert.ToInt32(folders.Rows[i]["Counter"].ToString());
                        // These flags are true only for "true" in any case; any other text means
                        // off instead of throwing.
                        bool selectCreatedFrom = (folders.Rows[i]["SelectCreatedFrom"].ToString().ToUpper() == "TRUE");
                        // The dates are parsed even when their flag is off, so the column must
                        // still hold a parseable date.
                        DateTime createdFrom = Convert.ToDateTime(folders.Rows[i]["CreatedFrom"].ToString());
                        bool selectCreatedTo = (folders.Rows[i]["SelectCreatedTo"].ToString().ToUpper() == "TRUE");
                        DateTime createdTo = Convert.ToDateTime(folders.Rows[i]["CreatedTo"].ToString());
                        bool selectModifiedFrom = (folders.Rows[i]["SelectModifiedFrom"].ToString().ToUpper() == "TRUE");
                        DateTime modifiedFrom = Convert.ToDateTime(folders.Rows[i]["ModifiedFrom"].ToString());
                        bool selectModifiedTo = (folders.Rows[i]["SelectModifiedTo"].ToString().ToUpper() == "TRUE");
                        DateTime modifiedTo = Convert.ToDateTime(folders.Rows[i]["ModifiedTo"].ToString());

                        // Create counter for new jobs
                        try
                        {
                            // Add throws when the job name already has a counter, and the catch
                            // swallows it, so the first value stays and later rows or scans do not
                            // reset it.
                            Counters.Add(jobName, counter);
                        }
                        catch { }

                        // Get filters
                        string[] arrayFilters = filter.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        // Create structure of file name
                        string template = null;
                        // When templates are off this stays null; AddFilesToList passes "" to the
                        // job in that case anyway.
                        if (useTemplateForTheFileName)
                            template = templateForTheFileName;

                        // Collects the jobs of this row so they can be filtered by date and sorted
                        // before they are merged.
                        List<Job> listJob = new List<Job>();
                        // Add file to list of jobs.
                        if (folders.Rows[i]["UseTrigger"].ToString().ToLower() == "true")
                        {
                            // if user configure to use employer file; a missing input folder has none
                            string[] files = new string[0];
                            // A missing or unreadable input folder leaves the empty array, so the
                            // row yields no trigger jobs.
                            try
                            {
                                files = Directory.GetFiles(pathToInputFolder, "*.rd", parseSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                            }
                            catch { }
                            // Each trigger is registered, and then its own folder, not the input
                            // folder, is scanned with every filter; the trigger path is stored in
                            // each job it produces.
                            foreach (string file in files)
                            {
                                RegisterEmployerFile(file);
                                foreach (string flt in arrayFilters)
                                    AddFilesToList(jobName, ref listJob, Path.GetDirectoryName(file), keepSubfolderStructure, pathToOutputFolder, flt, parseSubfolders,
                                        useArchiveFolder, pathToArchiveFolder, keepSubfolderStructureForArchive, useTemplateForTheFileName,
                                        template, pathToErrorsFolder, maxAttempts, waitingTime, profile, file);
                                // listJob is shared by every trigger in this row, so only the jobs
                                // of this trigger tell whether it has found files.
                                if (!listJob.Any(job => job.PathTriggerFile == file))
                                    DeleteEmployerFile(file);
                            }
                        }
                        else
                        {
                            // Without triggers the input folder is scanned directly, and jobs
                            // carry an empty trigger path.
                            foreach (string flt in arrayFilters)
                                AddFilesToList(jobName, ref listJob, pathToInputFolder, keepSubfolderStructure, pathToOutputFolder, flt, parseSubfolders,
                                    useArchiveFolder, pathToArchiveFolder, keepSubfolderStructureForArchive, useTemplateForTheFileName,
                                    template, pathToErrorsFolder, maxAttempts, waitingTime, profile, "");
                        }

                        // Filtering by dates
                        FilterFiles(ref listJob, selectCreatedFrom, createdFrom, selectCreatedTo, createdTo, selectModifiedFrom, modifiedFrom, selectModifiedTo, modifiedTo);

                        // Sort
                        SortList(ref listJob, kindOfSort, ascending);

                        // Add jobs to dictionary
                        foreach (Job job in listJob)
                        {
                            // A path that already has a job keeps that same object, with its Id,
                            // Counter and Working flag, and is only reset for a fresh set of
                            // attempts.
                            if (_jobs.ContainsKey(job.InFile))
                            {
                                _jobs[job.InFile].Error = "";
                                _jobs[job.InFile].CountAttempts = 0;
                                _jobs[job.InFile].Status = Job.JobStatus.collected;
                                // if job with exists path.
                            }
                            else
                            {
                                try
                                {
                                    // Duplicates within this scan, such as the same file found by
                                    // two rows or by two nested triggers, keep the first job; the
                                    // duplicate-key error is swallowed.
                                    newJobs.Add(job.InFile, job);
                                }
                                catch { } // if job already exists
                            }
                        }
                    }
                    try
                    {
                        // Adds to the dictionary in place: it is the object that every thread
                        // locks, so it is never replaced. newJobs holds no key that _jobs has.
                        foreach (var newJob in newJobs)
                            _jobs.Add(newJob.Key, newJob.Value);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Handles one path: a .pdf or .zip becomes one job, an unregistered .rd trigger becomes
        /// jobs for the PDFs in its folder, and anything else, or a trigger already registered,
        /// adds nothing. Unlike the table overload, there is no date filter or sort.
        /// </summary>
        public void CreateJobs(DataRow dr, string file)
        {

            string pathToInputFolder = dr["PathToInputFolder"].ToString();
            bool keepSubfolderStructure = Convert.ToBoolean(dr["KeepSubfolderStructure"].ToString());
            string pathToOutputFolder = dr["PathToOutputFolder"].ToString();
            bool parseSubfolders = Convert.ToBoolean(dr["ParseSubfolders"].ToString());
            string jobName = dr["JobName"].ToString();
            bool useArchiveFolder = Convert.ToBoolean(dr["UseArchiveFolder"].ToString());
            string pathToArchiveFolder = dr["PathToArchiveFolder"].ToString();
            bool keepSubfolderStructureForArchive = Convert.ToBoolean(dr["KeepSubfolderStructureForArchive"].ToString());
            bool useTemplateForTheFileName = Convert.ToBoolean(dr["UseTemplateForTheFileName"].ToString());
            string templateForTheFileName = dr["TemplateForTheFileName"].ToString();
            string pathToErrorsFolder = dr["PathToErrorsFolder"].ToString();
            int maxAttempts = Convert.ToInt32(dr["MaxAttempts"].ToString());
            int waitingTime = Convert.ToInt32(dr["WaitingTime"].ToString());
            string profile = dr["Profile"].ToString();


            // Counter must parse as an integer; otherwise Convert throws out of the method.
            int counter = Convert.ToInt32(dr["Counter"].ToString());            

            // Create counter for new jobs
            try
            {
                // Same rule as in the table overload: the first counter value for a job name wins.
                lock (Counters)
                    Counters.Add(jobName, counter);
            }
            catch { }

            // Create structure of file name
            string template = null;
            if (useTemplateForTheFileName)
                template = templateForTheFileName;

            List<Job> listJob = new List<Job>();
            // Add file to list of jobs.
            if (Path.GetExtension(file).ToLower() == ".pdf" || Path.GetExtension(file).ToLower() == ".zip")
            {
                // A directly named file has no trigger, so its trigger path is empty.
                var job = new Job(jobName, pathToInputFolder, keepSubfolderStructure, file, pathToOutputFolder, useTemplateForTheFileName ? template : "", useArchiveFolder, pathToArchiveFolder,
                        keepSubfolderStructureForArchive, pathToErrorsFolder, maxAttempts, waitingTime, profile, ProcessingTimeout, "");
                try
                {
                    listJob.Add(job);
                }
                catch { }
            }
            else
            {
                // if user configure to use employer file
                bool isRegistered;
                // Reads the registry of triggers under its own lock; an already registered trigger
                // is skipped, so its PDFs are not queued twice.
                lock (_employerFiles)
                    isRegistered = _employerFiles.ContainsKey(file);
                if (Path.GetExtension(file).ToLower() == ".rd" && !isRegistered)
                {
                    RegisterEmployerFile(file);
                    string[] files = null;
                    try
                    {
                        // Only PDFs are collected for a trigger here, not ZIPs, and the trigger's
                        // own folder is the scan root.
                        files = Directory.GetFiles(Path.GetDirectoryName(file), "*.pdf", parseSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                    }
                    catch{ }
                    // files stays null when the scan throws; then, as when nothing is found, the
                    // trigger is offered for deletion.
                    if (files != null && files.Length > 0)
                    {
                        foreach (string file2 in files)
                        {
                            // A pattern ending in a three-letter extension can also match longer
                            // extensions such as ".pdfx", so the extension is checked exactly.
                            if (!string.IsNullOrWhiteSpace(file2) && Path.GetExtension(file2).ToLower() == ".pdf")
                            {
                                var job = new Job(jobName, pathToInputFolder, keepSubfolderStructure, file2, pathToOutputFolder, useTemplateForTheFileName ? template : "", useArchiveFolder, pathToArchiveFolder,
                                    keepSubfolderStructureForArchive, pathToErrorsFolder, maxAttempts, waitingTime, profile, ProcessingTimeout, file);
                                try
                                {
                                    listJob.Add(job);
                                }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // if there is not any file in this job, we can remove this trigger from _employerFiles.
                        DeleteEmployerFile(file);
                    }
                }
            }


            // Add jobs to dictionary
            foreach (Job job in listJob)
            {
                // Locks per job; files that vanished since the scan are skipped, and a path
                // already in _jobs keeps its old job untouched, unlike the reset in the table
                // overload.
                lock (_jobs)
                {
                    try
                    {
                        if (File.Exists(job.InFile))
                            _jobs.Add(job.InFile, job);
                    }
                    catch { } // if job already exists
                }
            }
        }

        /// <summary>
        /// Appends one job per file that matches a single pattern; listJob is changed in place.
        /// </summary>
        private void AddFilesToList(string jobName, ref List<Job> listJob, string inFolder, bool keepSubfolderStructure, string outFolder, string filter, bool processSubfolders,
            bool useArchiveFolder, string pathArchiveFolder, bool keepSubfolderStructureForArchive, bool useTemplateForTheFileName,
            string template, string errFolder, int maxAttempts, int waitingTime, string profile, string triggerFile)
        {
            string[] files = null;
            try
            {
                // A missing folder or a bad pattern throws here, leaving files null, so nothing is
                // added.
                files = Directory.GetFiles(inFolder, filter, processSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch { }
            if (files != null)
            {
                foreach (string file in files)
                {
                    // The template is passed only when templates are enabled; otherwise the job
                    // gets "".
                    var job = new Job(jobName, inFolder, keepSubfolderStructure, file, outFolder, useTemplateForTheFileName ? template : "", useArchiveFolder, pathArchiveFolder,
                        keepSubfolderStructureForArchive, errFolder, maxAttempts, waitingTime, profile, ProcessingTimeout, triggerFile);
                    try
                    {
                        listJob.Add(job);
                    }
                    catch { } // if job already exists
                }
            }
        }

        // ---------------
        // FILTER FILES
        // ---------------
        // Create lists depending on dates selected
        private void FilterFiles(ref List<Job> listJob, bool selectCreatedFrom, DateTime createdFrom,
            bool selectCreatedTo, DateTime createdTo,
            bool selectModifiedFrom, DateTime modifiedFrom,
            bool selectModifiedTo, DateTime modifiedTo)
        {
            // Bounds and file times are both cut to the minute, and the bounds are inclusive:
            // createdTo 10:30:45 becomes 10:30, a file created at 10:30:59 also becomes 10:30, and
            // it is kept.
            createdFrom = DeleteSeconds(createdFrom);
            createdTo = DeleteSeconds(createdTo);
            modifiedFrom = DeleteSeconds(modifiedFrom);
            modifiedTo = DeleteSeconds(modifiedTo);
            // After each RemoveAt, j is stepped back so that the element which moved into slot j
            // is checked next.
            for (int j = 0; j < listJob.Count; j++)
            {
                // The file time is read only when a created bound is selected; a job dropped by
                // any check skips the checks after it.
                if (selectCreatedFrom | selectCreatedTo)
                {
                    DateTime dt = File.GetCreationTime(listJob[j].InFile);
                    // File.GetCreationTime returns local time, the same frame as the configured
                    // bounds.
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);

                    if (selectCreatedFrom)
                        if (DateTime.Compare(dt, createdFrom) < 0)
                        {
                            listJob.RemoveAt(j);
                            j--;
                            continue;
                        }

                    if (selectCreatedTo)
                        if (DateTime.Compare(dt, createdTo) > 0)
                        {
                            listJob.RemoveAt(j);
                            j--;
                            continue;
                        }
                }

                // Reached only when the created checks kept the job.
                if (selectModifiedFrom | selectModifiedTo)
                {
                    DateTime dt = File.GetLastWriteTime(listJob[j].InFile);
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);

                    if (selectModifiedFrom)
                        if (DateTime.Compare(dt, modifiedFrom) < 0)
                        {
                            listJob.RemoveAt(j);
                            j--;
                            continue;
                        }

                    if (selectModifiedTo)
                        if (DateTime.Compare(dt, modifiedTo) > 0)
                        {
                            listJob.RemoveAt(j);
                            // This is the last check, so no continue is needed.
                            j--;
                        }
                }
            }
        }

        private DateTime DeleteSeconds(DateTime dTime)
        {
            // Drops seconds and milliseconds; the result has DateTimeKind.Unspecified.
            return new DateTime(dTime.Year, dTime.Month, dTime.Day, dTime.Hour, dTime.Minute, 0);
        }

        // Sort list of jobs depending of selected sortby condition. 
        private void SortList(ref List<Job> listJob, int kindOfSort, bool ascending)
        {
            // 0 sorts by DateAndTime and 1 by CurrentFileName; any other value leaves the list in
            // scan order. List.Sort is not stable, so equal keys can swap.
            switch (kindOfSort)
            {
                case 0:
                    if (ascending)
                        listJob.Sort(delegate(Job x, Job y) { return x.DateAndTime.CompareTo(y.DateAndTime); });
                    else
                        listJob.Sort(delegate(Job x, Job y) { return y.DateAndTime.CompareTo(x.DateAndTime); });
                    break;
                case 1:
                    // Ordinal comparison is case-sensitive, so "B.pdf" sorts before "a.pdf".
                    if (ascending)
                        listJob.Sort(delegate(Job x, Job y) { return String.Compare(x.CurrentFileName, y.CurrentFileName, StringComparison.Ordinal); });
                    else
                        listJob.Sort(delegate(Job x, Job y) { return String.Compare(y.CurrentFileName, x.CurrentFileName, StringComparison.Ordinal); });
                    break;
            }
        }

        // Processes jobs that were collected by "CreateJobs" functions
        private void ProcessJobs()
        {
            // Holds the events of the job this worker last rescheduled; they are written out only
            // if Stop arrives before that job finishes or logs.
            List<ErrorRecord> currErrors = new List<ErrorRecord>();
            while (true)
            {
                // A job is claimed before the stop flag is read.
                Job job = GetNextJob();
                if (shouldStop)
                {
                    foreach (ErrorRecord er in currErrors)
                    {
                        lock (_errors)
                            if (LogType == 0 || LogType == er.TypeMessage)
                            {
                                _errors.Add(er.FullDescription);
                                var log = new Log();
                                log.AddRecord(LogPath, er.FullDescription);
                            }
                    }
                    return;
                }
                if (job == null)
                {
                    // Idle wait of 1 s when nothing is eligible, plus the 500 ms at the end of the
                    // loop.
                    Thread.Sleep(1000);
                }
                else
                {
                    // Runs a single step per claim; the job is released afterwards, so another
                    // worker may run its next step.
                    job.ProcessOneStep();
                    // If job stopped or already finished
                    if (job.Status == Job.JobStatus.stopped || job.Status == Job.JobStatus.finished)
                    {
                        // Add job error to log
                        AddError(job, false);
                        // The job's events were just logged, so the pending copy is dropped.
                        currErrors.Clear();
                        // deleting job from list of jobs
                        RemoveJob(job);
                        // Runs after RemoveJob so this job no longer counts as a reference; the
                        // trigger goes only when no other job still uses it.
                        DeleteEmployerFile(job.PathTriggerFile);
                    }
                    // Has job copied to error folder?
                    else if (job.CountAttempts >= job.MaxAttempts)
                    {
                        // Attempts are used up: the job stays in _jobs but GetNextJob no longer
                        // hands it out, and its events are logged only if it has an error text.
                        if (!string.IsNullOrWhiteSpace(job.Error))
                        {
                            AddError(job, true);
                            currErrors.Clear();
                        }
                    }
                    // Restart job. 
                    // _jobs already contains this job, we should just update it (Time to restart, counter of attempts).
                    else if (job.CountAttempts < job.MaxAttempts)
                    {
                        lock (_jobs)
                        {
                            // Sets the next try WaitingTime seconds from now: with WaitingTime 30,
                            // GetNextJob skips the job for 30 s.
                            _jobs[job.InFile].AllowedStartTime = DateTime.Now.AddSeconds(job.WaitingTime);
                            _jobs[job.InFile].CountAttempts = job.CountAttempts;
                            currErrors.Clear();
                        }
                        // Keeps this attempt's events so they are not lost if Stop arrives before
                        // the job is logged.
                        foreach (ErrorRecord er in job.events)
                            lock (currErrors)
                            { currErrors.Add(er); }
                    }
                    // Released only after the bookkeeping above, so no other worker can claim the
                    // job while its retry time is being set.
                    job.Working = false;
                }
                Thread.Sleep(500);
            }
        }

        // Adding error to log
        private void AddError(Job job, bool addJobError)
        {
            // With IsUsingLog off, nothing is logged and the job's events are left as they are.
            if (IsUsingLog)
            {
                if (addJobError)
                {
                    // An extra record of type 1 carrying the job's error text and a date in
                    // invariant culture, so it reads the same on every machine.
                    var jobError = new ErrorRecord()
                    {
                        TypeMessage = 1,
                        DateTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ErrorKeyword = "ERROR",
                        ID = job.Id,
                        InFilePath = job.InFile,
                        JobName = job.JobName,
                        Profile = job.Profile,
                        ErrorMessage = job.Error,
                        Action = "",
                        EndFolderPath = ""
                    };
                    lock (job.events)
                    {
                        job.events.Add(jobError);
                    }
                }
                // Writes all of the job's events, including the one just added, filtered by
                // LogType as in ProcessJobs; each record goes both into _errors and into the log
                // file.
                foreach (var err in job.events)
                {
                    if (LogType == 0 || LogType == err.TypeMessage)
                    {
                        lock (_errors)
                        {
                            _errors.Add(err.FullDescription);
                            var log = new Log();
                            log.AddRecord(LogPath, err.FullDescription);
                        }
                    }
                }
            }
        }
    }
}
