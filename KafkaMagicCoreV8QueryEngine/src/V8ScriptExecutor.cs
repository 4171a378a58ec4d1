/*
 * Runs automation scripts in a V8 engine that exposes a connector object to the script. The
 * constructor creates the engine and registers host helpers and types. ExecuteScript wraps the
 * user script in the stored wrapper and executes it to define the entry function. It then invokes
 * that function with the connector, the validate-only flag and the cancellation token, and returns
 * the result as a string, or null when the result is null.
 */
using System;
using System.Threading;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Interfaces;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace KafkaMagic.Core.V8QueryEngine
{
    public class V8ScriptExecutor : IScriptEcecutor, IDisposable
    {
        private const string ScriptExecuteFunctionName = "automationScriptExecute_BB0D322BD8EB403D";
        private readonly V8ScriptEngine _engine;
        private readonly string _scriptWrapper;
        private readonly IAutomationScriptConnector _scriptConnector;

        public V8ScriptExecutor(IAutomationScriptConnector scriptConnector, string scriptWrapper)
        {
            _engine = new V8ScriptEngine(nameof(KafkaMagic));
            // The engine is created once here and reused across ExecuteScript calls, so these
            // registered names are visible to every script it runs.
            _engine.AddHostObject("ClearScriptHost", new HostFunctions());
            _engine.AddHostType("DateTime", typeof(DateTime));
            _engine.AddHostType("FilterFunctionCallback", typeof(FilterFunctionCallback));


            _scriptConnector = scriptConnector;
            _scriptWrapper = scriptWrapper;
        }

        public string ExecuteScript(string script, bool validateOnly, CancellationToken workCancellationToken)
        {
            string scriptString = Utils.CreateAutomationScript(
                script,
                _scriptWrapper,
                ScriptExecuteFunctionName);

            _engine.Execute(scriptString);

            // stage the assignment, then call an existing V8 wrapper that
            // executes a script within the context of an object
            _scriptConnector.CancellationToken = workCancellationToken;
            var result = _engine.Invoke(ScriptExecuteFunctionName, _scriptConnector, validateOnly, workCancellationToken);

            return result?.ToString();
        }

        public void Dispose()
        {
            _engine?.Dispose();
        }
    }
}
