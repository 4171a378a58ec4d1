/*
 * Defines two lowercase string identifiers for kinds of configuration store.
 */
namespace KafkaMagic.Core.UiApi.Model.Storage;

public static class ClusterConfigurationStores
{
    public const string InMemory = "memory";
    public const string File = "file";
}
