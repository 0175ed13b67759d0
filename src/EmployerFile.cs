/*
 * Pairs a file path with a last write time, both set only by the constructor and read-only outside
 * the class.
 */
using System;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// A registered trigger (*.rd) file.
    /// </summary>
    internal class EmployerFile
    {
        public string Path { get; private set; }
        public DateTime LastWriteTime { get; private set; }

        public EmployerFile(string path, DateTime lastWriteTime)
        {
            Path = path;
            LastWriteTime = lastWriteTime;
        }
    }
}
