/*
 * Data contract for a reply where IsError must be present, while Error and a nested CItem, which
 * is itself bound by CItem's required members, are optional.
 */
using System.Runtime.Serialization;

namespace UploadTask
{
    [DataContract(Name="WebUploadResponse")]
    public class WebUploadResponse
    {
        [DataMember(IsRequired = true, Name = "IsError")]
        public bool IsError { get; set; }

        [DataMember(IsRequired = false, Name = "Error")]
        public string Error { get; set; }

        [DataMember(IsRequired = false, Name = "NewItem")]
        public CItem NewItem { get; set; }
    }
}
