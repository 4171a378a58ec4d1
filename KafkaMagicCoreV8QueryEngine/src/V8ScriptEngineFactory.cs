/*
 * Creates V8-backed automation executors and message filters. The automation wrapper is read once
 * at construction and shared by every executor, while each call builds a new object with its own
 * engine.
 */
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.V8QueryEngine
{
    public class V8ScriptEngineFactory : IScriptEngineFactory
    {
        private readonly string _automationScriptWrapper;

        public V8ScriptEngineFactory(IEmbededFilesProvider embededFilesProvider)
        {
            _automationScriptWrapper = embededFilesProvider.GetAutomationFunction();
        }
        
        public IScriptEcecutor CreateEcecutor(IAutomationScriptConnector connector)
        {
            return new V8ScriptExecutor(connector, _automationScriptWrapper);
        }

        public IMessageFilter CreateFilter(string filterJavaScript)
        {
            return new V8MessageFilter(filterJavaScript);
        }
    }
}
