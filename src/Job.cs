/*
 * Moves one input file through a conversion job kept as a small state machine. Each ProcessOneStep
 * call starts from the current JobStatus and runs as many following steps as succeed: a copy into
 * a per-job temp folder, an optional archive copy, an upload to the conversion service through
 * Client, status polling, a download of the resulting PDF into OutFolder, and then removal of the
 * work folder and the input. An input recognised as a multi-PDF archive is instead unpacked and
 * repacked as one zip per PDF, and each package goes through UploadFile and DownloadFile. A
 * failure sets Error, whose setter adds one to CountAttempts, and usually leaves Status in place
 * so a later call resumes there; hopeless cases set stopped and may move the input into
 * ErrorsFolder. Uploads leave their service handle in JobGuid, which GetStatus and DownloadResult
 * then use, so an upload must come before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using PDF2PDFACSFM.Properties;
using Ionic.Zip;
using PDF2PDFACSFM.ServiceReference1;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// One instance per input file; the constructor fixes its paths and folders, and the remaining
    /// properties record how far the conversion has got.
    /// </summary>
    public class Job
    {

        /// <summary>
        /// Service proxy for upload, status and download, assigned after construction; while it is
        /// null the upload step does nothing and GetStatus reports 0.
        /// </summary>
        public WSTService2Client Client = null;

        /// <summary>
        /// Progress markers in the order ProcessOneStep passes through them; stopped matches none
        /// of its step blocks, so a stopped job is never advanced again.
        /// </summary>
        internal enum JobStatus
        {
            collected  = 0,
            stopped    = 1,
            copied     = 2,
            archived   = 3,
            uploaded   = 4,
            downloaded = 5,
            finished   = 6
        }

        private int _maxAttempts;
        private int _waitingTime;

        #region private utilities //-------------------------------------------
        /// <summary>
        /// Appends one ErrorRecord stamped with the local time in invariant format and this job's
        /// Id. The lock on events lets jobs log while other threads use the same list, provided
        /// they lock it too. Calls here pass 1 for errors and 2 for events.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string jobName, string profile, string errorMessage, string action, string endFolder)
        {
            lock (events)
            {
                var newEvent = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.InvariantCulture),
                    ErrorKeyword = errorKeyword,
                    ShortText = shortText,
                    InFilePath = inFile,
                    JobName = jobName,
                    ID = Id,
                    Profile = profile,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
                events.Add(newEvent);
            }
        }

        /// <summary>
        /// Expands the placeholders in template and then, if asked, replaces invalid file-name or
        /// path characters with '_'. For example, template "%JOB_NAME%-%ORIGNAME%.%ORIGEXT%" with
        /// JobName "Scan" and fullName "C:\in\a.tif" gives "Scan-a.tif". Every occurrence of a
        /// placeholder is replaced, and %ORIGEXT% drops all dots.
        /// </summary>
        private string NewName(string fullName = "", string template = "", bool checkFileName = true, bool checkPath = false)
        {
            var placeholders = new List<string>
            {
                "%DATE%",
                "%TIME%",
                "%COUNTER%",
                "%ORIGNAME%",
                "%ORIGEXT%",
                "%JOB_NAME%",
                "%PROFILE%"
            };
            // Placeholders absent from template leave it unchanged, and an empty template yields
            // an empty string.
            string result = template;
            foreach (string s in placeholders)
            {
                switch (s)
                {
                    case "%DATE%":
                        result = result.Replace(s, DateTime.Now.ToString("yyyy.MM.dd"));
                        break;
                    case "%TIME%":
                        result = result.Replace(s, DateTime.Now.ToString("HH.mm.ss.fff"));
                        break;
                    case "%COUNTER%":
                        // Counter is -1 after construction, but still 0 while the constructor
                        // expands the folder templates.
                        result = result.Replace(s, Counter.ToString());
                        break;
                    case "%ORIGNAME%":
                        result = result.Replace(s, Path.GetFileNameWithoutExtension(fullName));
                        break;
                    case "%ORIGEXT%":
                        // Path.GetExtension keeps the leading dot, as in ".tif"; removing dots
                        // leaves "tif".
                        result = result.Replace(s, Path.GetExtension(fullName).Replace(".", ""));
                        break;
                    case "%JOB_NAME%":
                        result = result.Replace(s, JobName);
                        break;
                    case "%PROFILE%":
                        result = result.Replace(s, Profile);
                        break;
                }
            }
            // Runs after substitution, so characters that came from the original name, job name or
            // profile are replaced too; this turns separators into '_', which is why folder
            // templates pass false here.
            if (checkFileName)
            {
                // some regularities for file names
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    result = result.Replace(c.ToString(), "_");
                } 
            }
            if (checkPath)
            {
                foreach (char c in Path.GetInvalidPathChars())
                {
                    result = result.Replace(c.ToString(), "_");
                }
            }
            return result;
        }
        #endregion


        #region Properties //--------------------------------------------------
        /// <summary>
        /// Outcome log of this job; AddRecordToLog is the only writer here and locks on the list
        /// itself.
        /// </summary>
        internal List<ErrorRecord> events = new List<ErrorRecord>();

        internal string JobName { get; set; }
        /// <summary>
        /// Backing value for Error; writes that should not count as an attempt, such as clearing it
        /// after a success, go here directly.
        /// </summary>
        private string _error;
        internal DateTime AllowedStartTime;

        internal int Id { get; set; }
        internal string InputFolder { get; set; }
        internal string InFile { get; set; }

        internal string OutFolder { get; set; }
        internal string CurrentFileName { get; set; }
        internal string Template { get; set; }
        /// <summary>
        /// Setting it also counts failures: every assignment, even of the same message again, adds
        /// one to CountAttempts.
        /// </summary>
        internal string Error
        {
            get { return _error ; }
            set
            {
                _error = value;
                CountAttempts = CountAttempts + 1;
            }
        }
        internal DateTime DateAndTime { get; set; }
        internal bool Working { get; set; }
        internal bool UseArchiveFolder { get; set; }
        internal string ArchiveFolder { get; set; }
        internal string ErrorsFolder { get; set; }
        internal bool KeepSubFolderStructure { get; set; }
        /// <summary>
        /// Zero or negative values read back as 1.
        /// </summary>
        internal int MaxAttempts
        {
            get { return _maxAttempts > 0 ? _maxAttempts : 1; }
            set { _maxAttempts = value; }
        }
        /// <summary>
        /// Zero or negative values read back as 10.
        /// </summary>
        internal int WaitingTime
        {
            get { return _waitingTime > 0 ? _waitingTime : 10; }
            set { _waitingTime = value; }
        }
        /// <summary>
        /// Raised by each Error assignment and reset to 0 after a successful copy, archive or final
        /// step; upload and download successes leave it as it is.
        /// </summary>
        internal int CountAttempts { get; set; }
        internal int Counter { get; set; }
        /// <summary>
        /// Bound on one-second status polls: polling goes on until n exceeds it, so 30 allows up to
        /// 31 sleeps and 0 still allows one.
        /// </summary>
        internal int ProcessingTimeout { get; set; }
        internal JobStatus Status { get; set; }
        public string PathTriggerFile { get; set; }
        /// <summary>
        /// Service handle of the last upload that came back with a guid and a page count above
        /// zero; null after a rejected or failed upload.
        /// </summary>
        internal string JobGuid { get; set; }
        /// <summary>
        /// Random id made in the constructor that names this job's work folder, so jobs running
        /// together do not share files under the temp path.
        /// </summary>
        private string Guid { get; set; }
        // The job's own folder under the temp directory, where it works on its files.
        private string WorkFolder
        {
            get { return Path.Combine(Path.GetTempPath(), @"GalviVel", Resources.AppName, Guid); }
        }
        internal string Profile { get; set; }
        #endregion


        /// <summary>
        /// Stores the settings and resolves the output and archive folders once. With subfolder
        /// structure kept, the input root in filePath is swapped for the expanded folder template
        /// and the file name dropped: inFolder "C:\in", filePath "C:\in\a\b.pdf" and output
        /// "D:\out" give OutFolder "D:\out\a". The swap is String.Replace, so it is ordinal,
        /// case-sensitive and hits every occurrence.
        /// </summary>
        internal Job
        (
        string jobName,
        string inFolder,
        bool keepSubfolderStructure,
        string filePath,
        string pathToOutputFolder,
        string template,
        bool useArchiveFolder,
        string pathArchiveFolder,
        bool keepSubfolderStructureForArchive,
        string pathToErrorsFolder,
        int maxAttempts,
        int waitingTime,
        string profile,
        int processingTimeout,
        string pathTriggerFile
        )
        {
            InputFolder = inFolder;
            PathTriggerFile = pathTriggerFile;
            InFile = filePath;
            CurrentFileName = Path.GetFileName(filePath);
            // Records the input's last write time at the moment the job is created.
            DateAndTime = File.GetLastWriteTime(filePath);
            Template = template;
            UseArchiveFolder = useArchiveFolder;
            ErrorsFolder = pathToErrorsFolder;
            Profile = profile;
            MaxAttempts = maxAttempts;
            WaitingTime = waitingTime;
            JobName = jobName;
            KeepSubFolderStructure = keepSubfolderStructure;
            ProcessingTimeout = processingTimeout;

            // choosing the destination folder
            if (keepSubfolderStructure)
            {
                // Folder templates are cleaned of invalid path characters only, so separators
                // survive; %ORIGNAME% and %ORIGEXT% expand to nothing because no file name is
                // passed.
                var temp = NewName("", pathToOutputFolder, false, true);
                OutFolder = Path.GetDirectoryName(filePath.Replace(inFolder, temp));
            }
            else
            {
                OutFolder = NewName("", pathToOutputFolder, false, true);
            }

            // choosing the archive folder
            if (keepSubfolderStructureForArchive)
            {
                var temp = NewName("", pathArchiveFolder, false, true);
                ArchiveFolder = Path.GetDirectoryName(filePath.Replace(inFolder, temp));
            }
            else
            {
                ArchiveFolder = NewName("", pathArchiveFolder, false, true);
            }

            // Set after the folder templates were expanded, so %COUNTER% gives 0 in folder names
            // and -1 in file names unless it is changed later.
            Counter = -1;
            Status = JobStatus.collected;
            Guid = System.Guid.NewGuid().ToString().Trim(new[] { '{', '}' });
            Working = false;
            // Assigned through the field so that construction does not count an attempt.
            _error = "";
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for writing; any exception counts, so
        /// a read-only file, missing rights or a bad path also return true. File.OpenWrite creates
        /// a file that does not exist, so a missing path returns false and leaves an empty file
        /// behind.
        /// </summary>
        public static bool IsLocked(string filePath)
        {
            try
            {
                using (var stream = File.OpenWrite(filePath))
                {
                    stream.Close();
                }
                return false;
            }
            catch
            {
            }
            return true;
        }

       
        /// <summary>
        /// Reads the read-only attribute; the input has already passed File.Exists when this is
        /// called.
        /// </summary>
        private bool IsFileReadOnly(string filePath)
        {
            var fi = new FileInfo(filePath);
            return fi.IsReadOnly;
        }

        /// <summary>
        /// Each STEP block tests Status, so when one step succeeds the next runs in the same call.
        /// A failing step returns or leaves Status unchanged, and work resumes there on the next
        /// call.
        /// </summary>
        internal void ProcessOneStep()
        {
            // The work copy takes the template's name when a template is set; the name is worked
            // out again on every call, so %TIME% or %COUNTER% can give a different value each
            // time.
            string currentFileName = string.IsNullOrWhiteSpace(Template) ? CurrentFileName : NewName(CurrentFileName, Template);
            // workFolder is folder in temp directory where the conversion will be made step by step
            string workFolder = WorkFolder;
            string newfilePath = Path.Combine(workFolder, currentFileName);

            // STEP
            if (Status == JobStatus.collected)
            {
                // check work directory, clear it
                try
                {
                    // Creating or emptying the work folder first keeps files from an earlier
                    // attempt of this job out of the upload.
                    if (!Directory.Exists(workFolder))
                    {
                        Directory.CreateDirectory(workFolder);
                    }
                    else
                    {
                        ClearFolder(workFolder);
                    }
                }
                catch (Exception e)
                {
                    // Status stays collected, so the next call starts this step again.
                    Error = e.Message;
                    return;
                }

                // setting up for the second step 
                // try to copy input into work directory
                if (File.Exists(InFile))
                {
                    // Read-only is tested before IsLocked because opening such a file for writing
                    // fails and would otherwise be reported as a lock.
                    if (IsFileReadOnly(InFile))
                    {
                        // The attempt is counted before the move, so CountAttempts rises even when
                        // the move into ErrorsFolder succeeds.
                        Error = Resources.ReadOnly;
                        if (Directory.Exists(ErrorsFolder))
                        {
                            try
                            {
                                bool fileIsOverwritten = false;
                                string errorsFolderPath = Path.Combine(ErrorsFolder, Path.GetFileName(InFile));
                                if (File.Exists(errorsFolderPath))
                                {
                                    fileIsOverwritten = true;
                                    // Clears read-only on the old copy so the overwriting
                                    // File.Copy can replace it.
                                    File.SetAttributes(errorsFolderPath, FileAttributes.Normal);
                                }
                                else if (Directory.Exists(errorsFolderPath))
                                {
                                    fileIsOverwritten = true;
                                    ClearFolder(errorsFolderPath);
                                }
                                // Copy, attribute reset and delete together move the input into
                                // ErrorsFolder; File.Delete throws on a read-only file, hence the
                                // reset in between.
                                File.Copy(InFile, errorsFolderPath, true);
                                File.SetAttributes(InFile, FileAttributes.Normal);
                                File.Delete(InFile);
                                // Reached only when the input has left its folder; if a call above
                                // throws, Status stays collected and the read-only check runs
                                // again next time.
                                Status = JobStatus.stopped;
                                AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.ReadOnly, Resources.MovedToErrorFolder, ErrorsFolder);
                                if (fileIsOverwritten)
                                {
                                    AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InFile, JobName, Profile, "Ok", "", ErrorsFolder);
                                    fileIsOverwritten = false;
                                }
                            }
                            catch (Exception e)
                            {
                                Error = e.Message;
                            }
                        }
                        else
                        {
                            // Without an errors folder the input is left where it is, but the job
                            // still stops.
                            Status = JobStatus.stopped;
                            AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.FolderNotExist + ":" + ErrorsFolder, "", "");
                        }
                        return;
                    }
                    // A locked input is tried again on a later call, and each try counts one
                    // attempt.
                    if (IsLocked(InFile))
                    {
                        Error = Resources.FileIsBlocked;
                        return;
                    }

                    try
                    {
                        // Overwrite is allowed because the work folder was just created or
                        // emptied; the copy uses the name chosen above, which may come from the
                        // template.
                        File.Copy(InFile, newfilePath, true);
                        Status = JobStatus.copied;
                        CountAttempts = 0;
                        AddRecordToLog(2, "EVENT", Resources.eventCopied, InFile, JobName, Profile, "Ok", "", workFolder);
                    }
                    catch (Exception e)
                    {
                        Error = e.Message;
                        return;
                    }
                }
                else
                {
                    Error = Resources.FileNotExist;
                    return;
                }
            }

            // STEP
            // archivation
            if (Status == JobStatus.copied)
            {
                // With archiving off, this step counts as done at once.
                if (UseArchiveFolder)
                {
                    // The work copy is tested, not the input. On a lock Error is set without
                    // returning; Status stays copied, so no later block runs in this call.
                    if (IsLocked(newfilePath))
                    {
                        Error = Resources.FileIsBlocked;
                    }
                    else
                    {
                        // The archive copy keeps the input's original file name, not the templated
                        // one.
                        string archiveFolderPath = Path.Combine(ArchiveFolder, CurrentFileName);
                        try
                        {
                            string eventText = Resources.eventCopied;
                            // An existing archive file is overwritten: its read-only flag is
                            // cleared and the log text reports the overwrite instead of a copy.
                            if (File.Exists(archiveFolderPath))
                            {
                                eventText = Resources.FileIsOverwritten;
                                File.SetAttributes(archiveFolderPath, FileAttributes.Normal);
                            }
                            if (!Directory.Exists(ArchiveFolder))
                            {
                                Directory.CreateDirectory(ArchiveFolder);
                            }
                            File.Copy(newfilePath, archiveFolderPath, true);
                            AddRecordToLog(2, "EVENT", eventText, InFile, JobName, Profile, "Ok", "", ArchiveFolder);
                            Status = JobStatus.archived;
                            CountAttempts = 0;
                        }
                        catch (Exception e)
                        {
                            Error = e.Message;
                            return;
                        }
                    }
                }
                else
                {
                    Status = JobStatus.archived;
                    CountAttempts = 0;
                }
            }

            // STEP
            // check on multiple PDFs; their packages are uploaded from the archived step only, so a
            // failed archiving or final clean-up is tried again without uploading them anew
            if (Status == JobStatus.archived && JobsDispatcher.IsMultiplePdf(InFile))
            {
                // in folder
                var inFolder = Path.Combine(WorkFolder, "in");
                // out folder
                var outFolder = Path.Combine(WorkFolder, "out");
                // If either folder cannot be made, the job stops with the empty-archive message.
                if (Common.TryCreateDirectory(inFolder) && Common.TryCreateDirectory(outFolder))
                {
                    // Reads the original input rather than the work copy; the using block closes
                    // the archive before the PDFs are listed.
                    using (var zip = ZipFile.Read(InFile))
                    {
                        foreach (ZipEntry entry in zip)
                        {
                            // Entries that would resolve outside inFolder, such as "../x.pdf", are
                            // skipped. The rest are extracted with their relative folders and
                            // silently overwrite files left by an earlier attempt.
                            if (IsInsideFolder(inFolder, entry.FileName))
                            {
                                entry.Extract(inFolder, ExtractExistingFileAction.OverwriteSilently);
                            }
                        }
                    }
                    string[] files = null;
                    try
                    {
                        // Only PDFs at the top of inFolder become packages; if listing throws,
                        // files stays null and the job stops below.
                        files = Directory.GetFiles(inFolder, "*.pdf", SearchOption.TopDirectoryOnly);
                    }
                    catch
                    {
                    }
                    if (files != null)
                    {
                        foreach (var filePath in files)
                        {
                            var name = Path.GetFileNameWithoutExtension(filePath);
                            // The "$name$" folder next to each PDF, created if absent, holds that
                            // PDF's companion files, for example ones extracted from "$name$/"
                            // entries in the archive; its top-level files go into the package
                            // under the same folder name.
                            var folderForKeeping = Path.Combine(inFolder, "$" + name + "$");
                            if (Common.TryCreateDirectory(folderForKeeping))
                            {
                                using (var zip = new ZipFile())
                                {
                                    zip.AddFile(filePath, "");
                                    // Puts the folder entry into the package even when it has no
                                    // files; a failure to add it is ignored.
                                    try { zip.AddDirectoryByName("$" + name + "$"); } catch { }
                                    foreach (var f in Directory.GetFiles(folderForKeeping, "*.*", SearchOption.TopDirectoryOnly))
                                    {
                                        zip.AddFile(f, "$" + name + "$");
                                    }
                                    // The package is written next to the PDFs as name.zip; the
                                    // upload loop below takes every .zip at the top of inFolder.
                                    zip.Save(Path.Combine(inFolder, name) + ".zip");
                                }
                            }
                            else
                            {
                                Status = JobStatus.stopped;
                                Error = Resources.FolderNotExist + ": " + InFile + @"\$" + Path.GetFileNameWithoutExtension(filePath) + "$";
                                break;
                            }
                        }
                        // Если здесь все нормально, то пошел дальше
                        if (Status != JobStatus.stopped)
                        {
                            // Every top-level .zip is sent, including any that came straight out
                            // of the input archive. With no PDFs and no zips nothing is sent, and
                            // Status stays archived with no error.
                            foreach (var filePath in Directory.GetFiles(inFolder, "*.zip", SearchOption.TopDirectoryOnly))
                            {
                                UploadFile(filePath, Path.GetFileNameWithoutExtension(filePath) + ".pdf");
                                if (Status == JobStatus.uploaded)
                                {
                                    // DownloadFile uses only the file name of this path, so the
                                    // result is written as OutFolder\name.pdf.
                                    DownloadFile(Path.Combine(OutFolder, Path.GetFileNameWithoutExtension(filePath) + ".pdf"), false);                        
                                }
                                // A package that did not come out ends the loop: the job stays
                                // stopped, or goes back to the upload of its packages to be tried
                                // again. It is finished only when the last package came out.
                                if (Status != JobStatus.downloaded)
                                {
                                    if (Status != JobStatus.stopped)
                                        Status = JobStatus.archived;
                                    break;
                                }
                                // Set for each package, so the next UploadFile starts from a state
                                // that is not stopped; after the last package it hands the job to
                                // the final step.
                                Status = JobStatus.finished;
                            }
                        }
                    }
                    else
                    {
                        // Listing the extracted PDFs threw; reported with the same empty-archive
                        // message.
                        Status = JobStatus.stopped;
                        Error = Resources.strConversionFailEmptyZipFile + ": " + InFile;
                    }
                }
                else
                {
                    Status = JobStatus.stopped;
                    Error = Resources.strConversionFailEmptyZipFile + ": " + InFile;
                }
            }
            else
            {
                // STEP
                // uploading
                if (Status == JobStatus.archived)
                {
                    // The work copy must still exist; if it does not, the step fails with
                    // FileNotExist and Status stays archived.
                    if (File.Exists(newfilePath))
                    {
                        if (IsLocked(newfilePath))
                        {
                            Error = Resources.FileIsBlocked;
                            return;
                        }

                        // With no Client nothing is uploaded and no error is raised, so Status
                        // stays archived for the next call.
                        if (Client != null)
                        {
                            try
                            {
                                int maxPages = -1;
                                string label = Path.GetFileName(newfilePath);
                                string extension = Path.GetExtension(newfilePath).ToLower().TrimStart(new[] { '.' });
                                // The extension comes from the work copy's name, lowercased and
                                // without its dot: report.PDF gives "pdf" here, and "PDF" once
                                // UploadJobAsync upper-cases it.
                                var uploadData = new UploadJobData { Ext = extension, SettingsName = Profile, MaxPages = maxPages, Label = label, FilePath = newfilePath, Priority = 5, GfiName = "" };
                                UploadJobAsync(uploadData);
                                // The upload call runs synchronously and sets JobGuid only when
                                // the service returns a guid and a positive page count. After the
                                // fixed pause, GetStatus queries that guid, which is null when the
                                // upload failed.
                                Thread.Sleep(3000);
                                int status = GetStatus();
                                // A status from 1 to 6 counts as accepted and 0 as no connection;
                                // any other value leaves Status archived without an error, so the
                                // upload is repeated on the next call.
                                if (status > 0 && status <= 6)
                                {
                                    // Cleared through the field so that success does not count an
                                    // attempt.
                                    _error = string.Empty;
                                    AddRecordToLog(2, "EVENT", Resources.eventUploaded, InFile, JobName, Profile, "Ok", "", "");
                                    Status = JobStatus.uploaded;
                                }
                                else if (status == 0)
                                {
                                    Error = Resources.strConnectionFailed;
                                    AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.strConnectionFailed, "", "");
                                    Status = JobStatus.stopped;
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
                                // An exception leaves Status archived and counts one attempt.
                                Error = e.Message;
                            }
                        }
                    }
                    else
                    {
                        Error = Resources.FileNotExist;
                        return;
                    }
                }

                // STEP
                // downloading
                // В этом случае получаем обработанный файл куда-нибудь в выходную папку
                if (Status == JobStatus.uploaded)
                {
                    // Polls once a second while the service reports 1 to 3, stopping on 0, on 4 or
                    // above, or once n passes ProcessingTimeout. A timeout or a status of 5 leaves
                    // Status uploaded, so the next call polls again under the same JobGuid.
                    int status = GetStatus();
                    int n = 0;
                    while (!(n > ProcessingTimeout || status == 0 || status >= 4))
                    {
                        Thread.Sleep(1000);
                        n++;
                        status = GetStatus();
                    }
                    if (status == 4)
                    {
                        // Success
                        const bool nativePdf = false;
                        // A null or empty reply counts one attempt and keeps Status uploaded, so
                        // the download is requested again next time.
                        byte[] response = Client.DownloadResult(JobGuid, 0, nativePdf);
                        if (response == null || response.Length == 0)
                        {
                            Error = Resources.DownloadFailed;
                            return;
                        }
                        
                        // Закачка в выходную папку
                        try
                        {
                            if (!Directory.Exists(OutFolder))
                            {
                                Directory.CreateDirectory(OutFolder);
                            }
                            // The output name is the work copy's name with its extension replaced
                            // by .pdf: Scan-a.tif becomes OutFolder\Scan-a.pdf. An existing file
                            // there is overwritten, and a second log record reports it.
                            var filePath = Path.Combine(OutFolder, Path.GetFileNameWithoutExtension(newfilePath) + ".pdf");
                            bool fileIsOverwritten = false;
                            if (File.Exists(filePath))
                            {
                                fileIsOverwritten = true;
                            }
                            File.WriteAllBytes(filePath, response);
                            Status = JobStatus.downloaded;
                            _error = string.Empty;
                            AddRecordToLog(2, "EVENT", Resources.eventDownload, InFile, JobName, Profile, "Ok", "", Path.GetDirectoryName(filePath));
                            if (fileIsOverwritten)
                            {
                                AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InFile, JobName, Profile, "Ok", "", Path.GetDirectoryName(filePath));
                                fileIsOverwritten = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Error = e.Message;
                        }
                    }
                    else
                    {
                        // Conversion Error
                        if (status >= 6)
                        {
                            // Set first, so the job ends as stopped whatever happens in the file
                            // operations below.
                            Status = JobStatus.stopped;
                            string path = Path.Combine(ErrorsFolder, Path.GetFileName(InFile));
                            bool fileIsOverwritten = false;
                            if (File.Exists(path))
                            {
                                fileIsOverwritten = true;
                                File.SetAttributes(path, FileAttributes.Normal);
                                File.Delete(path);
                            }
                            // The action text is chosen after any old copy was deleted and before
                            // the move.
                            AddRecordToLog(1, "CONVERSION ERROR", Resources.ErrorConverting, InFile, JobName, Profile, Resources.ErrorConverting, !File.Exists(path) ? Resources.MovedToErrorFolder : Resources.eventDeleted, ErrorsFolder);
                            try
                            {
                                // A failed move is only logged; the job stays stopped and the
                                // input stays where it was.
                                File.Move(InFile, Path.Combine(ErrorsFolder, Path.GetFileName(InFile)));
                            }
                            catch (Exception e)
                            {
                                AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, e.Message, "", "");
                            }
                            if (fileIsOverwritten)
                            {
                                AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InFile, JobName, Profile, "Ok", "", ErrorsFolder);
                            }
                            try
                            {
                                // удаляем рабочую папку
                                Directory.Delete(Path.GetDirectoryName(newfilePath), true);
                            }
                            catch { }
                            return;
                        }
                        // Status 0 after polling: the job stops and its work folder is removed,
                        // while the input stays in its folder.
                        if (status == 0)
                        {
                            // это значит, что связи с сервером нет
                            AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.strConnectionFailed, "", "");
                            // удаляем рабочую папку
                            Directory.Delete(Path.GetDirectoryName(newfilePath), true);
                            Status = JobStatus.stopped;
                            Thread.Sleep(500);
                            return;
                        }
                    }
                }
            }

            // Final step
            if (Status == JobStatus.downloaded || Status == JobStatus.finished)
            {
                // Reached in the same call as a successful download, or on later calls after a
                // failed clean-up. The work folder is deleted before the input, so the input is
                // kept if that first delete throws.
                try
                {
                    Directory.Delete(workFolder, true);
                    File.Delete(InFile);
                    AddRecordToLog(2, "EVENT", Resources.eventDeleted, InFile, JobName, Profile, "Ok", "", "");
                    // Multi-PDF jobs arrive here already finished and keep that status.
                    Status = JobStatus.finished;
                    CountAttempts = 0;
                }
                catch (Exception e)
                {
                    Error = e.Message;
                }
            }
        }

        /// <summary>
        /// Uploads one package outside the step checks of ProcessOneStep, with the rules of the
        /// single-file upload step: a locked or missing file counts an attempt, status 1 to 6 marks
        /// the job uploaded and 0 stops it. The log text names the package as InFile\package.
        /// </summary>
        internal void UploadFile(string inPath = "", string pdfName = "")
        {
            if (File.Exists(inPath))
            {
                if (IsLocked(inPath))
                {
                    Error = Resources.FileIsBlocked;
                    return;
                }

                if (Client != null)
                {
                    try
                    {
                        int maxPages = -1;
                        string label = Path.GetFileName(inPath);
                        string extension = Path.GetExtension(inPath).ToLower().TrimStart(new[] { '.' });
                        var uploadData = new UploadJobData { Ext = extension, SettingsName = Profile, MaxPages = maxPages, Label = label, FilePath = inPath, Priority = 5, GfiName = "" };
                        UploadJobAsync(uploadData);
                        Thread.Sleep(3000);
                        int status = GetStatus();
                        if (status > 0 && status <= 6)
                        {
                            _error = string.Empty;
                            AddRecordToLog(2, "EVENT", Resources.eventUploaded + ": " + InFile + @"\" + Path.GetFileName(inPath), InFile, JobName, Profile, "Ok", "", "");
                            Status = JobStatus.uploaded;
                        }
                        else if (status == 0)
                        {
                            Error = Resources.strConnectionFailed;
                            AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.strConnectionFailed, "", "");
                            Status = JobStatus.stopped;
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Error = e.Message;
                    }
                }
            }
            else
            {
                Error = Resources.FileNotExist;
                return;
            }
        }

        /// <summary>
        /// Polls for and saves the result of the last upload like the download step of
        /// ProcessOneStep, but writes it to OutFolder under outPath's file name with a .pdf
        /// extension. On a conversion error or a lost connection it deletes the whole WorkFolder,
        /// and with it any packages not yet sent.
        /// </summary>
        internal void DownloadFile(string outPath, bool startCleaner)
        {
            int status = GetStatus();
            int n = 0;
            while (!(n > ProcessingTimeout || status == 0 || status >= 4))
            {
                Thread.Sleep(1000);
                n++;
                status = GetStatus();
            }
            if (status == 4)
            {
                // Success
                const bool nativePdf = false;
                byte[] response = Client.DownloadResult(JobGuid, 0, nativePdf);
                if (response == null || response.Length == 0)
                {
                    Error = Resources.DownloadFailed;
                    return;
                }

                // Закачка в выходную папку
                try
                {
                    if (!Directory.Exists(OutFolder))
                    {
                        Directory.CreateDirectory(OutFolder);
                    }
                    var filePath = Path.Combine(OutFolder, Path.GetFileNameWithoutExtension(outPath) + ".pdf");
                    // Recorded before writing so a second log record can report that an existing
                    // output was replaced.
                    bool fileIsOverwritten = (File.Exists(filePath));
                    File.WriteAllBytes(filePath, response);
                    Status = JobStatus.downloaded;
                    _error = string.Empty;
                    AddRecordToLog(2, "EVENT", Resources.eventDownload + ": " + InFile + @"\" + Path.GetFileName(filePath), InFile, JobName, Profile, "Ok", "", Path.GetDirectoryName(filePath));
                    if (fileIsOverwritten)
                    {
                        AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InFile, JobName, Profile, "Ok", "", Path.GetDirectoryName(filePath));
                    }
                }
                catch (Exception e)
                {
                    Error = e.Message;
                }
            }
            else
            {
                // Conversion Error
                if (status >= 6)
                {
                    string path = Path.Combine(ErrorsFolder, Path.GetFileName(InFile));
                    bool fileIsOverwritten = false;
                    if (File.Exists(path))
                    {
                        fileIsOverwritten = true;
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                    // The action text is chosen after any old copy was deleted and before the
                    // move.
                    AddRecordToLog(1, "CONVERSION ERROR", Resources.ErrorConverting, InFile, JobName, Profile, Resources.ErrorConverting, !File.Exists(path) ? Resources.MovedToErrorFolder : Resources.eventDeleted, ErrorsFolder);
                    try
                    {
                        File.Move(InFile, Path.Combine(ErrorsFolder, Path.GetFileName(InFile)));
                    }
                    catch (Exception e)
                    {
                        AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, e.Message, "", "");
                    }
                    if (fileIsOverwritten)
                    {
                        AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InFile, JobName, Profile, "Ok", "", ErrorsFolder);
                    }
                    // удаляем рабочую папку
                    Directory.Delete(WorkFolder, true);
                    Status = JobStatus.stopped;
                    return;
                }
                if (status == 0)
                {
                    // это значит, что связи с сервером нет
                    AddRecordToLog(1, "ERROR", "", InFile, JobName, Profile, Resources.strConnectionFailed, "", "");
                    // удаляем рабочую папку
                    Directory.Delete(WorkFolder, true);
                    Status = JobStatus.stopped;
                    Thread.Sleep(500);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the service status for JobGuid, or 0 when the call throws, which includes a null
        /// Client; callers read 0 as no connection.
        /// </summary>
        private int GetStatus()
        {
            try
            {
                return Client.GetStatus(JobGuid);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Bundle of upload arguments handed to UploadJobAsync as an object; the constructor keeps
        /// Ext, SettingsName, AdditionalOutput and GfiName non-null when a caller does not set
        /// them.
        /// </summary>
        private class UploadJobData
        {
            public string Ext { get; set; }
            public string SettingsName { get; set; }
            public int MaxPages { get; set; }
            public string AdditionalOutput { get; set; }
            public string Label { get; set; }
            public string FilePath { get; set; }
            public int Priority { get; set; }
            public string GfiName { get; set; }

            public UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
            }
        }
        
        /// <summary>
        /// Only an UploadJobData leads to an upload; any other argument just raises and lowers the
        /// counter. The counter is raised first and lowered in finally, so it comes back to its old
        /// value however the upload ends.
        /// </summary>
        private void UploadJobAsync(object data)
        {
            IncrementUploadCounter();
            try
            {
                var objData = data as UploadJobData;
                if (objData != null)
                {
                    var filePath = objData.FilePath;
                    
                    // The whole file is read into memory and sent in one call. Exceptions are
                    // swallowed by the empty catch below, so a failed upload shows up only as
                    // JobGuid not being set.
                    JobGuid = null;
                    // Receives the upper-cased extension and the file's bytes; AdditionalOutput is
                    // always empty from the callers here, since neither sets it.
                    JobResult result = Client.UploadJobEx8(objData.Ext.ToUpper(), objData.SettingsName, objData.GfiName, objData.MaxPages, objData.AdditionalOutput, objData.Label, objData.Priority, File.ReadAllBytes(filePath));
                    // JobGuid stays null on a rejected upload, so the following status checks
                    // never refer to an earlier package's guid.
                    if (!string.IsNullOrEmpty(result.JobGuid) && result.PageCount > 0)
                    {
                        JobGuid = result.JobGuid;
                    }
                }
            }
            catch { }
            finally
            {
                DecrementUploadCounter();
            }
        }

        /// <summary>
        /// Shared by all Job instances; it counts uploads in progress and is changed only through
        /// Interlocked, so concurrent jobs do not lose updates.
        /// </summary>
        private static int _uploadCounter;

        private static void IncrementUploadCounter()
        {
            Interlocked.Increment(ref _uploadCounter);
        }

        private static void DecrementUploadCounter()
        {
            Interlocked.Decrement(ref _uploadCounter);
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the target starts with the folder plus
        /// a trailing separator, ignoring case; the separator keeps "C:\t\in2\x" from passing as
        /// inside "C:\t\in". Example: folder "C:\t\in" and entry "../x.pdf" resolve to
        /// "C:\t\x.pdf", which is rejected. A name that makes GetFullPath throw also counts as
        /// outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            try
            {
                string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(Path.Combine(folder, entryName));
                return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empties a folder without removing it: top-level files lose their attributes so read-only
        /// ones can be deleted, and subfolders are deleted recursively. A failure on one item is
        /// ignored, so some items may remain; errors while listing the folder are not caught here.
        /// </summary>
        private static void ClearFolder(string path)
        {
            var di = new DirectoryInfo(path);
            foreach (FileInfo file in di.GetFiles())
            {
                try
                {
                    File.SetAttributes(file.FullName, FileAttributes.Normal);
                    file.Delete();
                }
                catch
                { }
            }
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                { }
            }
        }
    }
}
