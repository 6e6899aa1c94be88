/*
 * Data contract for a reply carrying an upload ID and URL, or an error through IsError and
 * ErrorID. Every member is optional, so absent fields deserialize to null or 0.
 */
using System.Runtime.Serialization;

namespace UploadTask
{
    [DataContract(Name = "UploadBufferCredentials")]
    public class UploadBufferCredentials
    {
        [DataMember(IsRequired = false, Name = "UploadID")]
        public string UploadID { get; set; }

        [DataMember(IsRequired = false, Name = "UploadURL")]
        public string UploadURL { get; set; }

        [DataMember(IsRequired = false, Name = "IsError")]
        public int IsError { get; set; }

        [DataMember(IsRequired = false, Name = "ErrorID")]
        public string ErrorID { get; set; }
    }
}
