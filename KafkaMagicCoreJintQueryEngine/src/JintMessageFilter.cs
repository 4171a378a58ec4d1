/*
 * Compiles a user JavaScript filter once in its own Jint engine and then runs it for each message
 * to decide whether the message passes. The constructor runs the generated script so that a
 * function named by FilterFunctionName exists in the engine, and Execute invokes that function.
 * Failures at either step surface as QueryEngineException.
 */
using System;
using Jint;
using KafkaMagic.Core.Common;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;

namespace KafkaMagic.Core.JintQueryEngine
{
    public class JintMessageFilter : IMessageFilter, IDisposable
    {
        private readonly Engine _engine;

        private const string FilterFunctionName = "Filter_BB0D322BD8EB403D";

        internal JintMessageFilter(string filterJavaScript)
        {
            var jsFilterScript = Utils.CreateFilterFunctionString(filterJavaScript, FilterFunctionName);

            try
            {
                _engine = new Engine();
                _engine.Execute(jsFilterScript);
            }
            catch (Exception e)
            {
                throw new QueryEngineException("MessageFilter: invalid JavaScript. " + e.Message);
            }
        }

        public bool Execute(MessageContext context)
        {
            try
            {
                // The function gets two arguments: the JSON form of the whole context, then the
                // message itself.
                var jsResult = _engine.Invoke(FilterFunctionName, Utils.Json(context), context.Message);

                // Only a real JavaScript boolean is accepted, so a truthy value such as 1 or "yes"
                // is rejected here.
                if (jsResult.Type != Jint.Runtime.Types.Boolean)
                {
                    throw new QueryEngineException(string.Format("Invalid query: Script must return boolean, but returns {0}: {1}", jsResult.Type, jsResult.ToString()));
                }

                return jsResult.AsBoolean();
            }
            catch (QueryEngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new QueryEngineException("Exception executing query: " + e.Message);
            }
        }

        public void Dispose()
        {
        }
    }
}
