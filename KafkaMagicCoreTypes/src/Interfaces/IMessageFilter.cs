/*
 * A disposable filter mapping a message context to a context or null.
 */
using System;
using KafkaMagic.Core.Types.Query;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IMessageFilter : IDisposable
{
    MessageContext? Execute(MessageContext context);
}
