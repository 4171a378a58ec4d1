/*
 * Declares running script text, optionally validate-only, under a cancellation token, returning a
 * string.
 */
using System.Threading;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IScriptEcecutor
{
    string ExecuteScript(string script, bool validateOnly, CancellationToken workCancellationToken);
}
