/*
 * Creates message filters from optional JavaScript text, and script executors bound to a
 * connector.
 */
namespace KafkaMagic.Core.Types.Interfaces;

public interface IScriptEngineFactory
{
    IMessageFilter? CreateFilter(string? filterJavaScript);
    IScriptEcecutor CreateEcecutor(IAutomationScriptConnector connector);
}
