using KafkaMagic.Core.Types;
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Generic envelope that pairs a typed payload with an OperationStatus, a message and a list of
    /// error strings.
    /// </summary>
    public class OperationResponse<T>
    {
        public T Data { get; set; }

        public OperationStatus Status { get; set; }

        public string Message { get; set; }

        public List<string> Errors { get; set; }
    }
}
