using System;
using System.IO;

namespace PDF2PDFACSFM
{
    public class Log
    {
        // Appends one line to the log file. Its callers run on worker threads, so a failed write
        // is dropped instead of thrown.
        public void AddRecord(string path, string text)
        {
            try
            {
                File.AppendAllText(path, text + Environment.NewLine);
            }
            catch { }
        }
    }
}
