namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Contains key file content
    /// </summary>
    public class InfoFilesContent
    {
        /// <summary>
        /// HTML data of info file
        /// </summary>
        public string Info1 { get; set; }

        /// <summary>
        /// HTML data of info file
        /// </summary>
        public string Info2 { get; set; }

        /// <summary>
        /// HTML data of info file
        /// </summary>
        public string Info3 { get; set; }

        /// <summary>
        /// HTML data of features file
        /// </summary>
        public string ProFeatures1 { get; set; }

        /// <summary>
        /// HTML data of features file
        /// </summary>
        public string ProFeatures2 { get; set; }

        /// <summary>
        /// HTML data of features file
        /// </summary>
        public string ProFeatures3 { get; set; }

    }
}
