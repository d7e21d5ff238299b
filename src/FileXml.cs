/*
 * Converts an upload package description to and from an XML string: a server path, a client URL
 * and a list of file entries. Serialize writes the object with XmlSerializer into a UTF-8 memory
 * stream and returns the text. Deserialize loads the text into an XmlDocument first, then runs its
 * markup back through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;

namespace UploadFiles
{
    /// <summary>
    /// One entry's XML form puts the name in the element text and the flags in attributes, e.g.
    /// &lt;File IsPrimary="true" FileType="Local" FileAction="Save"&gt;a.txt&lt;/File&gt;.
    /// </summary>
    [Serializable]
    [XmlRoot("File")]
    public class FileData
    {
        [XmlText]
        public string FileName { get; set; }
        [XmlAttribute]
        public bool IsPrimary { get; set; }
        [XmlAttribute]
        public FileType FileType { get; set; }
        [XmlAttribute]
        public FileAction FileAction { get; set; }
    }

    [Serializable]
    public class FileXml
    {
        public string ServerPath { get; set; }
        public string ClientUrl { get; set; }

        /// <summary>
        /// Getter only: XmlSerializer fills a read-only list property by adding to the list it
        /// returns, so the field initializer must keep it non-null.
        /// </summary>
        [XmlArray("Files")]
        [XmlArrayItem("File")]
        public List<FileData> Files
        {
            get
            {
                return files;
            }
        }
        private List<FileData> files = new List<FileData>();

        public FileXml()
        { }

        public FileXml(string serverPath, string clientUrl)
        {
            ServerPath = serverPath;
            ClientUrl = clientUrl;
        }

        public static string Serialize(FileXml fileXml)
        {
            if (fileXml == null)
                throw new ArgumentNullException("fileXml");

            // Create a new XmlSerializer instance with the type of the object to serialize.
            MemoryStream memStream = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(typeof(FileXml));

            XmlTextWriter xtw = new XmlTextWriter(memStream, Encoding.UTF8);
            xs.Serialize(xtw, fileXml);

            UTF8Encoding enc = new UTF8Encoding();
            string res = enc.GetString(memStream.ToArray());

            // Encoding.UTF8 makes the writer emit a byte order mark, and GetString keeps it as a
            // leading U+FEFF character.
            res = res.Substring(1);//ditch the funky character at the beginning.

            memStream.Close();
            return res;
        }

        public static FileXml Deserialize(string fileXml)
        {
            if (string.IsNullOrEmpty(fileXml))
                throw new ArgumentNullException("fileXml");

            XmlDocument xdoc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities.
            xdoc.XmlResolver = null;
            try
            {
                xdoc.LoadXml(fileXml);
                xdoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");

                // Create a new XmlSerializer instance with the type of the class to deserialize.
                XmlSerializer xs = new XmlSerializer(typeof(FileXml));

                MemoryStream memStream = new MemoryStream(new UTF8Encoding().GetBytes(xdoc.OuterXml));
                var rootClass = xs.Deserialize(memStream);
                memStream.Close();
                return (FileXml)rootClass;
            }
            catch (Exception ex)
            {
                // Any parse or deserialization error is rethrown with the document's markup
                // appended, and the original exception type is lost.
                throw new Exception(ex.Message + "\n Xml:\n" + xdoc.OuterXml);
            }
        }
    }

    /// <summary>
    /// Type of file in the package.
    /// </summary>
    [Serializable]
    public enum FileType
    {
        Local, Reference
    }

    /// <summary>
    /// Action to perform on a file.
    /// </summary>
    [Serializable]
    public enum FileAction
    {
        Save,
        Delete
    }

    public enum FileInfoAction
    {
        None, Add, Delete, Update
    }
}
