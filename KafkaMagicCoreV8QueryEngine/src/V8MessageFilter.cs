/*
 * Compiles a user JavaScript filter into a V8 engine once, then runs it for each message to decide
 * whether to drop, keep or replace that message's context. The constructor wraps the script into a
 * named function and executes it, so the engine holds that function for later calls. Execute
 * invokes the function with the context serialized to JSON and the raw message. A null or false
 * result drops the message, true keeps the original context, and a string is parsed as a
 * replacement context. Engine failures surface as QueryEngineException, and Dispose releases the
 * engine.
 */
using System;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using Microsoft.ClearScript.V8;


namespace KafkaMagic.Core.V8QueryEngine
{
    public class V8MessageFilter : IMessageFilter, IDisposable
    {
        private readonly V8ScriptEngine _engine;
        /// <summary>
        /// The constructor builds the wrapper with this name and Execute invokes the function by
        /// the same name, so the two must stay identical.
        /// </summary>
        private const string FilterFunctionName = @"Filter_BB0D322BD8EB403D";

        internal V8MessageFilter(string filterJavaScript)
        {
            string functionString = Utils.CreateFilterFunctionString(
                filterJavaScript,
                FilterFunctionName);
            try
            {
                _engine = new V8ScriptEngine(nameof(KafkaMagic));
                _engine.Execute(functionString);
            }
            catch (Exception ex)
            {
                // No instance reaches the caller, so the engine is released here.
                _engine?.Dispose();
                // Any construction failure, including failure to create the engine itself, reaches
                // the caller as QueryEngineException with the underlying message appended.
                throw new QueryEngineException("MessageFilter: invalid JavaScript. " + ex.Message);
            }
        }

        public MessageContext Execute(MessageContext context)
        {
            object result;
            try
            {
                result = _engine.Invoke(FilterFunctionName, Utils.Json(context), context.Message);
            }
            catch (QueryEngineException)
            {
                // Without this rethrow, the general Exception handler below would wrap it a second
                // time.
                throw;
            }
            catch (Microsoft.ClearScript.ScriptEngineException ex)
            {
                // Script errors include the message being filtered, while the general handler
                // below includes only the exception text.
                throw new QueryEngineException(Utils.ClearScriptEngineExceptionMessage(ex) + ". >>>>> message: " + context.Message);
            }
            catch (Exception ex)
            {
                throw new QueryEngineException("Exception executing query. >>>>> message: " + ex.Message);
            }

            if (result == null)
                return null;

            // False returns null so the message is dropped, and true passes the unchanged input
            // context through.
            if (result is bool boolResult)
            {
                if (boolResult == false)
                    return null;

                return context;
            }

            // A string result must parse as a context; if parsing fails, the query is reported as
            // invalid.
            if (result is string resultJson)
            {
                try
                {
                    return Utils.ParseContext(resultJson);
                }
                catch (Exception ex)
                {
                    throw new QueryEngineException("Invalid query: Script must return type of 'boolean' or 'Context'. " + ex.Message);
                }
            }

            // Any other result type, such as a number, is rejected, and the error names its
            // runtime type.
            throw new QueryEngineException("Invalid query result type: Script returns " + result.GetType().FullName);
        }
        
        public void Dispose()
        {
            _engine?.Dispose();
        }
    }
}
