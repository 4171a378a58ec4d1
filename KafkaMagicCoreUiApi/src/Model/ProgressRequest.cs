namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// A request type that carries no properties at all.
    /// </summary>
    public class ProgressRequest
    {
    }
}
