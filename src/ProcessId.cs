using System.Threading;

namespace PDF2PDFACSFM
{
    /// <summary>
    /// The job id counter, shared by all worker threads.
    /// </summary>
    internal static class ProcessId
    {
        // The next id to hand out; CollectFiles saves it as LastJobID.
        internal static int NextId = 1;

        // Setting starts the counter; each read hands out the next id.
        public static int Id
        {
            get { return Interlocked.Increment(ref NextId) - 1; }
            set { NextId = value; }
        }
    }
}
