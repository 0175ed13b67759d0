using System.Runtime.Serialization;
using System.ServiceModel;

namespace PDF2PDFACSFM.ServiceReference1
{
    /// <summary>
    /// What the conversion server answers to an upload: the guid of the new job and the page
    /// count of the uploaded file (0 when it is no readable PDF).
    /// </summary>
    [DataContract]
    public class JobResult
    {
        [DataMember]
        public string JobGuid { get; set; }

        [DataMember]
        public int PageCount { get; set; }
    }

    /// <summary>
    /// The conversion server's SOAP contract.
    /// </summary>
    [ServiceContract(ConfigurationName = "ServiceReference1.IWSTService2")]
    public interface IWSTService2
    {
        [OperationContract]
        JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data);

        // 2 converting, 4 done, 6 failed.
        [OperationContract]
        int GetStatus(string jobGuid);

        [OperationContract]
        byte[] DownloadResult(string jobGuid, int resultIndex, bool nativePdf);
    }

    public class WSTService2Client : ClientBase<IWSTService2>, IWSTService2
    {
        // Mono's WCF client is not safe for calls from several threads at once (it opens its channel
        // and builds its serializers on the first calls), so the worker threads call it in turn.
        private readonly object _callLock = new object();

        public WSTService2Client(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            lock (_callLock)
                return Channel.UploadJobEx8(ext, settingsName, gfiName, maxPages, additionalOutput, label, priority, data);
        }

        public int GetStatus(string jobGuid)
        {
            lock (_callLock)
                return Channel.GetStatus(jobGuid);
        }

        public byte[] DownloadResult(string jobGuid, int resultIndex, bool nativePdf)
        {
            lock (_callLock)
                return Channel.DownloadResult(jobGuid, resultIndex, nativePdf);
        }
    }
}
