using System;
using System.Timers;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime.Environments;
using Jint.Runtime.Interop;

namespace KafkaMagic.Core.JintQueryEngine
{
    public static class Extensions
    {
        /// <summary>
        /// Installs setTimeout(fn, delay) in a new declarative scope entered on top of the global
        /// environment, so scripts run afterwards on this engine can resolve it.
        /// </summary>
        public static Engine SetTimeoutFunction(this Engine jintEngine)
        {
            Func<JsValue, JsValue, JsValue> timeout = (fn, delay) =>
                                                      {
                                                          // AutoReset false makes the timer fire once; delay
                                                          // is read as milliseconds, e.g. 500 calls fn about
                                                          // half a second later. A missing, zero or negative
                                                          // delay fires after the shortest interval, 1 ms.
                                                          var timer = new Timer(delay.IsNumber() && delay.AsNumber() > 1 ? delay.AsNumber() : 1) { AutoReset = false };
                                                          timer.Elapsed += (_, args) =>
                                                                           {
                                                                               // Runs on a thread-pool thread when the timer
                                                                               // elapses and calls fn with no arguments and undefined
                                                                               // as this. The engine is not thread-safe, so the call
                                                                               // holds the engine's lock, which code running scripts
                                                                               // on this engine takes too.
                                                                               lock (jintEngine)
                                                                                   fn.As<FunctionInstance>().Call(JsValue.Undefined, new JsValue[0]);
                                                                           };
                                                          timer.Enabled = true;

                                                          // Returns undefined rather than a timer id, so
                                                          // scripts have nothing to cancel with.
                                                          return JsValue.Undefined;
                                                      };

            var setTimeoutEnvironmentRecord = new DeclarativeEnvironmentRecord(jintEngine);
            // Immutable binding: scripts cannot reassign setTimeout.
            setTimeoutEnvironmentRecord.CreateImmutableBinding("setTimeout");
            setTimeoutEnvironmentRecord.InitializeImmutableBinding("setTimeout", new DelegateWrapper(jintEngine, timeout));
            var setTimeoutEnvironment = new LexicalEnvironment(setTimeoutEnvironmentRecord, jintEngine.GlobalEnvironment);
            jintEngine.EnterExecutionContext(setTimeoutEnvironment, setTimeoutEnvironment, JsValue.Null);

            return jintEngine;
        }
    }
}
