using System;
using System.Xml.Serialization;

namespace UploadFiles
{
    /// <summary>
    /// Class contains external file information to determine size and save it in SharePoint list
    /// </summary>
    [Serializable]
    public class ExternalFileInfo
    {
        public string FileName;

        [XmlAttribute]
        public bool IsPrimary;

        [XmlAttribute]
        public bool IsInLocalFileStore;
        public string ServerPath;
        public string ClientPath;
        public string ClientLink;

        /// <summary>
        /// Action and FileData are not written to XML, so after a round trip Action is None again
        /// from the constructor.
        /// </summary>
        [XmlIgnore]
        public FileInfoAction Action;

        [XmlIgnore]
        public byte[] FileData;
        
        public ExternalFileInfo()
        {
            Action = FileInfoAction.None;
        }
    }
}
