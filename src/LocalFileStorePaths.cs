using System;

namespace UploadFiles
{
    /// <summary>
    /// Dto object for paths used by the local file store (CMS - Content Management System)
    /// </summary>
    [Serializable]
    public class LocalFileStorePaths
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LocalFileStorePaths()
        {
        }

        /// <summary>
        /// Instances are kept in ViewState, which is why the type is serializable; all four values
        /// are plain strings.
        /// </summary>
        public string BaseUrl { get; set; }

        public string BaseFilePath { get; set; }

        public string FileStorePath { get; set; }

        public string FileStoreUrl { get; set; }
    }
}
