namespace UploadFiles
{
    /// <summary>
    /// Interface for components using to upload files.
    /// </summary>
    public interface IUploader
    {
        /// <summary>
        /// Takes the external files metadata this uploader will work with.
        /// </summary>
        void Initialize(ExternalFilesMetadata metadata);

        ExternalFilesMetadata Metadata { get; }
    }
}
