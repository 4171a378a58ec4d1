/*
 * Holds environment variable name parts: one shared prefix plus five setting names, none of which
 * contain the prefix themselves.
 */
namespace KafkaMagic.Core.UiApi.Model;

public static class EnvironmentVariables
{
    public const string PREFIX = "KMAGIC_";
    public const string ConfigPortNumber = "CONFIG_PORT";
    public const string StartBrowser = "START_BROWSER";
    public const string ConfigStoreType = "CONFIG_STORE_TYPE";
    public const string ConfigStoreConnectionString = "CONFIG_STORE_CONNECTION";
    public const string ConfigEncryptionKey = "CONFIG_ENCRYPTION_KEY";
}
