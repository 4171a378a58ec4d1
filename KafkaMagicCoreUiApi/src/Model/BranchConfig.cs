/*
 * Constant host addresses and a four-part dotted version string.
 */
namespace KafkaMagic.Core.UiApi.Model;

public static class BranchConfig
{
    public const string ApiHost = "https://account.vendor.example";
    /// <summary>
    /// Literal double-brace template text, stored exactly as written.
    /// </summary>
    public const string PublicHost = "{{parameters.publicWebsiteHost}}";
    public const string Version = "4.0.1.138";
}
