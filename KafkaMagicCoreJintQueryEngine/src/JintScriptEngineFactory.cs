/*
 * Creates the Jint-based script executors and message filters. The automation wrapper script is
 * fetched once in the constructor and passed to every executor, while each executor and filter
 * builds its own new engine.
 */
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.JintQueryEngine
{
    public class JintScriptEngineFactory : IScriptEngineFactory
    {
        private readonly string _automationScriptWrapper;

        public JintScriptEngineFactory(IEmbededFilesProvider embededFilesProvider)
        {
            _automationScriptWrapper = embededFilesProvider.GetAutomationFunction();
        }

        public IScriptEcecutor CreateEcecutor(IAutomationScriptConnector connector)
        {
            return new JintScriptExecutor(connector, _automationScriptWrapper);
        }

        public IMessageFilter CreateFilter(string filterJavaScript)
        {
            return new JintMessageFilter(filterJavaScript);
        }
    }
}
