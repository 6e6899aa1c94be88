/*
 * Data contract of nine string fields: file path and format, token, user and device identifiers,
 * app build, and song hash and ID. Every member is optional, so a missing field deserializes to
 * null instead of failing, and consumers must check the values they need.
 */
using System.Runtime.Serialization;

namespace UploadTask
{
    [DataContract(Name = "UploadTaskInitData")]
    public class UploadTaskInitData
    {
        [DataMember(IsRequired = false, Name = "FilePath")]
        public string FilePath { get; set; }

        [DataMember(IsRequired = false, Name = "Token")]
        public string Token { get; set; }

        [DataMember(IsRequired = false, Name = "UserID")]
        public string UserID { get; set; }

        [DataMember(IsRequired = false, Name = "Username")]
        public string Username { get; set; }

        [DataMember(IsRequired = false, Name = "DeviceID")]
        public string DeviceID { get; set; }

        [DataMember(IsRequired = false, Name = "AppBuildVersion")]
        public string AppBuildVersion { get; set; }

        [DataMember(IsRequired = false, Name = "FileFormat")]
        public string FileFormat { get; set; }

        [DataMember(IsRequired = false, Name = "SongHash")]
        public string SongHash { get; set; }

        [DataMember(IsRequired = false, Name = "SongID")]
        public string SongID { get; set; }
    }
}
