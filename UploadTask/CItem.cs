/*
 * Declares a data contract for one track record exchanged in serialized form. Each member has an
 * explicit name, so the wire names stay fixed even if the C# properties are renamed. Every member
 * except AlbumArtists and Comments is marked required, so deserializing input that lacks any of
 * them fails rather than leaving a default. Dates, year, size, track and disc numbers are carried
 * as strings, while duration, the upload, album-art and deletion flags and the play-URL lifetime
 * are integers, and the incoming values must fit these types. WebUploadResponse nests an instance
 * as NewItem.
 */
using System;
using System.Runtime.Serialization;

namespace UploadTask
{
    /// <summary>
    /// The contract name sets the serialized type name, so changing it can break exchange with
    /// peers that expect this name.
    /// </summary>
    [DataContract(Name = "CItem")]
    public class CItem
    {
        [DataMember(IsRequired = true, Name = "TempPlayURL")]
        public string TempPlayURL { get; set; }

        [DataMember(IsRequired = true, Name = "TempPlayURLAvailabilitySeconds")]
        public int TempPlayURLAvailabilitySeconds { get; set; }

        [DataMember(IsRequired = true, Name = "AssignedToCurrentDevice")]
        public string AssignedToCurrentDevice { get; set; }

        [DataMember(IsRequired = true, Name = "IDSong")]
        public string IDSong { get; set; }

        [DataMember(IsRequired = true, Name = "IDPlaylist")]
        public string IDPlaylist { get; set; }

        /// <summary>
        /// Is_Uploaded keeps its underscore on the wire through the Name setting; like HasAlbumArt
        /// and IsDeleted, it is an int flag rather than a bool.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Is_Uploaded")]
        public int Is_Uploaded { get; set; }

        [DataMember(IsRequired = true, Name = "AlbumName")]
        public string AlbumName { get; set; }

        [DataMember(IsRequired = true, Name = "ArtistName")]
        public string ArtistName { get; set; }

        /// <summary>
        /// Dates are plain strings, so no date parsing or time-zone handling happens during
        /// deserialization, and whatever text arrives is kept as it is.
        /// </summary>
        [DataMember(IsRequired = true, Name = "DateAdded")]
        public string DateAdded { get; set; }

        [DataMember(IsRequired = true, Name = "Composer")]
        public string Composer { get; set; }

        [DataMember(IsRequired = true, Name = "Year")]
        public string Year { get; set; }

        [DataMember(IsRequired = true, Name = "Title")]
        public string Title { get; set; }

        [DataMember(IsRequired = true, Name = "Duration")]
        public int Duration { get; set; }

        [DataMember(IsRequired = true, Name = "Size")]
        public string Size { get; set; }

        [DataMember(IsRequired = true, Name = "Filename")]
        public string Filename { get; set; }

        [DataMember(IsRequired = true, Name = "Genre")]
        public string Genre { get; set; }

        [DataMember(IsRequired = true, Name = "Version")]
        public string Version { get; set; }

        [DataMember(IsRequired = true, Name = "TrackNumber")]
        public string TrackNumber { get; set; }

        [DataMember(IsRequired = true, Name = "AlbumDiscNumber")]
        public string AlbumDiscNumber { get; set; }

        [DataMember(IsRequired = true, Name = "DateCreated")]
        public string DateCreated { get; set; }

        [DataMember(IsRequired = true, Name = "LastPlay")]
        public string LastPlay { get; set; }

        [DataMember(IsRequired = true, Name = "LastModification")]
        public string LastModification { get; set; }

        [DataMember(IsRequired = true, Name = "HasAlbumArt")]
        public int HasAlbumArt { get; set; }

        [DataMember(IsRequired = true, Name = "Lyrics")]
        public string Lyrics { get; set; }

        [DataMember(IsRequired = true, Name = "Copyright")]
        public string Copyright { get; set; }

        [DataMember(IsRequired = true, Name = "AlbumArt_Version")]
        public string AlbumArt_Version { get; set; }

        [DataMember(IsRequired = true, Name = "Hash")]
        public string Hash { get; set; }

        [DataMember(IsRequired = true, Name = "DeviceID")]
        public string DeviceID { get; set; }

        [DataMember(IsRequired = true, Name = "LocalPath")]
        public string LocalPath { get; set; }

        [DataMember(IsRequired = true, Name = "UserID")]
        public string UserID { get; set; }

        [DataMember(IsRequired = true, Name = "IsDeleted")]
        public int IsDeleted { get; set; }

        /// <summary>
        /// The last two members are optional: if they are absent from the input, they stay null
        /// instead of causing a failure.
        /// </summary>
        [DataMember(IsRequired = false, Name = "AlbumArtists")]
        public string AlbumArtists { get; set; }

        [DataMember(IsRequired = false, Name = "Comments")]
        public string Comments { get; set; }
    }
}
