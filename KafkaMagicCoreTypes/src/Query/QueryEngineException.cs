/*
 * An Exception subclass with no members of its own; each constructor only passes its message,
 * inner exception or serialization data on to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace KafkaMagic.Core.Types.Query
{
    [Serializable]
    public class QueryEngineException : Exception
    {
        public QueryEngineException()
        {
        }

        public QueryEngineException(string? message) : base(message)
        {
        }

        public QueryEngineException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when an instance is rebuilt from serialized data; the base constructor restores the
        /// stored exception state from info.
        /// </summary>
        protected QueryEngineException(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context)
        {
        }
    }
}
