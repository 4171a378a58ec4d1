/*
 * Exception raised for results storage errors. It has the usual message and inner-exception
 * constructors plus a protected serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    [Serializable]
    public class ResultsStorageException : Exception
    {
        public ResultsStorageException()
        {
        }

        public ResultsStorageException(string message) : base(message)
        {
        }

        public ResultsStorageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used together with [Serializable] so that serialization can rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected ResultsStorageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
