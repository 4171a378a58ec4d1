/*
 * Settings sent to the UI: groups of URLs, type lists carried as single strings, and flags that
 * allow topic and schema deletion.
 */
namespace KafkaMagic.Core.UiApi.Model
{
    public class PlatformSettingsResponse
    {
        public DataProviderApiUrls Urls { get; set; }
        public string QueryTypes { get; set; }
        public string ScriptTypes { get; set; }
        public AccountServerUrls  AccountUrls { get; set; }
        public string JavaScriptTypes { get; set; }
        public bool AllowTopicDelete { get; set; }
        public bool AllowSchemaDelete { get; set; }
    }
}
