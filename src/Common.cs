using System.IO;

namespace PDF2PDFACSFM
{
    internal static class Common
    {
        // Creates the folder when it is missing; true when it exists afterwards.
        public static bool TryCreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch { }
            return Directory.Exists(path);
        }
    }
}
