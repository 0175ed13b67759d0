namespace PDF2PDFACSFM
{
    /// <summary>
    /// One event or error of a job, as it is written to the log.
    /// </summary>
    internal class ErrorRecord
    {
        // 1 error, 2 event; compared with LogType.
        public int TypeMessage { get; set; }
        public string DateTime { get; set; }
        public string ErrorKeyword { get; set; }
        public string ShortText { get; set; }
        public string InFilePath { get; set; }
        public string JobName { get; set; }
        public int ID { get; set; }
        public string Profile { get; set; }
        public string ErrorMessage { get; set; }
        public string Action { get; set; }
        public string EndFolderPath { get; set; }

        // One log line.
        public string FullDescription
        {
            get
            {
                return "[" + DateTime + "]; " + ErrorKeyword + "; ID " + ID + "; " + JobName + "; " + Profile + "; " + InFilePath + "; " +
                       ShortText + "; " + ErrorMessage + "; " + Action + "; " + EndFolderPath;
            }
        }
    }
}
