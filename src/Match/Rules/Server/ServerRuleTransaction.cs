/*
 * Wraps the scope returned by the match's state publisher. Dispose disposes that scope once, and
 * later calls do nothing.
 */
using System;

namespace ButlersMansion.Match.Rules.Server;

internal sealed class ServerRuleTransaction : IDisposable
{
    private IDisposable? _scope;
    private ServerRuleTransaction(IDisposable scope) => _scope = scope;
    public static ServerRuleTransaction Begin(Match match)
    {
        ArgumentNullException.ThrowIfNull(match);
        return new ServerRuleTransaction(match.ServerStatePublisher.BeginTransaction());
    }
    public void Dispose() { _scope?.Dispose(); _scope = null; }
}
