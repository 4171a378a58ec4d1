/*
 * Runs user automation scripts in one Jint engine per executor. Each call merges the script into
 * the wrapper, executes the result to define the entry function, then invokes that function with
 * the connector, the validate flag and the token, and returns its result as a string.
 */
using System.Threading;
using Jint;
using KafkaMagic.Core.Common;
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.JintQueryEngine
{
    public class JintScriptExecutor : IScriptEcecutor
    {
        private const string ScriptExecuteFunctionName = "automationScriptExecute_BB0D322BD8EB403D";

        private readonly Engine _engine;
        private readonly string _scriptWrapper;
        private readonly IAutomationScriptConnector _scriptConnector;

        public JintScriptExecutor(IAutomationScriptConnector scriptConnector, string scriptWrapper)
        {
            // CatchClrExceptions lets script code catch exceptions thrown by the .NET members it
            // calls, such as the connector's.
            _engine = new Engine(c => c.CatchClrExceptions());
            _scriptConnector = scriptConnector;
            _scriptWrapper = scriptWrapper;
        }

        public string ExecuteScript(string script, bool validateOnly, CancellationToken workCancellationToken)
        {
            var scriptString = Utils.CreateAutomationScript(script, _scriptWrapper, ScriptExecuteFunctionName);
            
            _engine.Execute(scriptString);

            // Set before the call so that connector code called from the script sees this run's
            // token.
            _scriptConnector.CancellationToken = workCancellationToken;
            return _engine.Invoke(ScriptExecuteFunctionName, _scriptConnector, validateOnly, workCancellationToken).AsString();
        }
    }
}
