namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// parameters for caching results
    /// </summary>
    public class ResultsStorageConfiguration: StorageConfigurationBase
    {
        /// <summary>
        /// optionally encrypt the messages in storage
        /// </summary>
        public byte[] ResultsEncryptionKey { get; set; }

        /// <summary>
        /// maximum messages to store until it start purging older results
        /// </summary>
        public int? MaxResultsInStorage { get; set; }

        /// <summary>
        /// starting with oldest results, purge results to meet this maximum time stored
        /// </summary>
        public int? MaxTimeInStorageSec { get; set; }
    }
}
