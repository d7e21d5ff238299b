using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System;

namespace UploadFiles
{
    /// <summary>
    /// Container for multiple ExternalFileInfo for instances where the user has ability to upload multiple files
    /// to the same control.
    /// </summary>
    [Serializable]
    public class ExternalFilesMetadata
    {
        /// <summary>
        /// List of all files.
        /// </summary>
        public List<ExternalFileInfo> Files  = new List<ExternalFileInfo>();

        /// <summary>
        /// True if one of the files was renamed.
        /// </summary>
        public bool UpdatePrimaryInformation = false;

        /// <summary>
        /// Serialize files object to string
        /// </summary>
        /// <param name="filesObject"></param>
        /// <returns></returns>
        public static string Serialize(ExternalFilesMetadata filesObject)
        {
            var xmlFiles = string.Empty;

            // A null argument fails this type test, so null reaches the ArgumentNullException
            // branch below.
            if (filesObject is ExternalFilesMetadata)
            {
                try
                {
                    MemoryStream memStreamOutput = new MemoryStream();

                    XmlSerializer xs = new XmlSerializer(typeof(ExternalFilesMetadata));
                    var xtw = new XmlTextWriter(memStreamOutput,  Encoding.UTF8);

                    // XML errors while writing reach callers as ArgumentException.
                    xs.Serialize(xtw, filesObject);
                    var encoding = new UTF8Encoding();
                    xmlFiles =  encoding.GetString(memStreamOutput.ToArray());
                }
                catch (System.Xml.XmlException) { throw new ArgumentException("filesObject"); }
            }
            else
            {
                throw new ArgumentNullException("filesObject is null");
            }

            return xmlFiles;
        }

        /// <summary>
        /// Deserialize xml string into object
        /// </summary>
        /// <param name="xmlFiles"></param>
        /// <returns></returns>
        public static ExternalFilesMetadata Deserialize(string xmlFiles)
        {
            ExternalFilesMetadata files = null;

            // Null and empty input are told apart: null throws ArgumentNullException, an empty
            // string throws ArgumentException.
            if (string.IsNullOrEmpty(xmlFiles))
            {
                if (xmlFiles == null)
                {
                    throw new ArgumentNullException("xmlFiles");
                }

                throw new ArgumentException("xmlFiles");
            }

            XmlSerializer xs = new XmlSerializer(typeof(ExternalFilesMetadata));
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(xmlFiles);
            MemoryStream memStreamInput = new MemoryStream(byteArray);

            // XmlSerializer reports malformed or mismatched XML as InvalidOperationException;
            // callers see ArgumentException for bad input instead.
            try
            {
                files = (ExternalFilesMetadata)xs.Deserialize(memStreamInput);
            }
            catch (InvalidOperationException)
            {
                throw new ArgumentException("xmlFiles");
            }

            memStreamInput.Close();

            return files;
        }
    }
}
