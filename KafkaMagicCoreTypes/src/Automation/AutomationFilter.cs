/*
 * Wraps a callback that takes and returns JSON text as an IMessageFilter, so Execute serializes
 * the MessageContext, hands it to the callback and deserializes the reply.
 */
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using Newtonsoft.Json;

namespace KafkaMagic.Core.Types.Automation
{
    public delegate string FilterFunctionCallback(string contextJson);
    public class AutomationFilter : IMessageFilter
    {
        private readonly FilterFunctionCallback _filter;

        public AutomationFilter(FilterFunctionCallback filter)
        {
            _filter = filter;
        }

        public MessageContext Execute(MessageContext context)
        {
            var result = _filter(Utils.Json(context));
            // A null reply is returned as null instead of being deserialized; Dispose has nothing
            // to release.
            return null == result ? null : JsonConvert.DeserializeObject<MessageContext>(result);
        }

        public void Dispose()
        {
        }
    }
}
