using System;
using System.Collections.Generic;

namespace ButlersMansion.Match;

/// <summary>
/// Defers cross-capability state publication until the innermost compound mutation
/// commits. Channel values identify publishers, not aggregate barriers; an aggregate with no
/// direct late-state hazard is not registered. Deferred work on a channel outside
/// <see cref="FlushOrder"/> fails fast so new state cannot hide behind a no-op flush.
/// </summary>
internal sealed class ServerStatePublishQueue
{
    // World objects and items establish resource/slot facts before players and chores summarize
    // them; rules observe the settled state last for widened loot and slot readiness.
    private static readonly ServerStateChannel[] FlushOrder =
    [
        ServerStateChannel.WorldObjects,
        ServerStateChannel.Inventory,
        ServerStateChannel.Wardrobe,
        ServerStateChannel.Chores,
        ServerStateChannel.Players,
        ServerStateChannel.RoundRules,
    ];

    /// <summary>
    /// One shared empty array, so a flush with nothing to publish allocates nothing.
    /// </summary>
    private static readonly ServerStateChannel[] EmptyLastFlush = [];

    private readonly Dictionary<ServerStateChannel, Action> _publishers = new();
    private readonly HashSet<ServerStateChannel> _dirty = new();
    /// <summary>
    /// Nesting depth of open transactions. Only the outermost exit, back to zero, flushes.
    /// </summary>
    private int _transactionDepth;
    /// <summary>
    /// Set only during Flush. While it is set IsDeferring is false, so a Request made from a
    /// publisher runs straight away instead of dirtying a channel that has already been passed.
    /// </summary>
    private bool _isFlushing;
    private ServerStateChannel[] _lastFlushChannels = EmptyLastFlush;

    public bool IsDeferring => _transactionDepth > 0 && !_isFlushing;

    // The deduplicated channels the last outermost transaction exit published, in FlushOrder —
    // empty when that exit found no marked channel.
    public IReadOnlyList<ServerStateChannel> LastFlushChannels => _lastFlushChannels;

    // Registering a channel again replaces its publisher.
    public void Register(ServerStateChannel channel, Action publishNow)
    {
        // A null publisher would fail only later, during a flush, far from the place it was
        // registered.
        ArgumentNullException.ThrowIfNull(publishNow);
        _publishers[channel] = publishNow;
    }

    public void Unregister(ServerStateChannel channel)
    {
        // Also clears a pending mark. Otherwise a deferred channel with no publisher would still
        // be flushed and recorded in LastFlushChannels.
        _publishers.Remove(channel);
        _dirty.Remove(channel);
    }

    public IDisposable BeginTransaction()
    {
        _transactionDepth++;
        return new TransactionScope(this);
    }

    public void Request(ServerStateChannel channel)
    {
        if (IsDeferring)
        {
            // Repeat requests for one channel within a transaction merge into a single publish.
            _dirty.Add(channel);
            return;
        }

        // With no transaction open, a request publishes synchronously. A channel with no publisher
        // does nothing.
        Publish(channel);
    }

    /// <summary>
    /// Unlike Request, this never publishes. False tells the caller to publish the state itself.
    /// </summary>
    public bool TryDefer(ServerStateChannel channel)
    {
        if (!IsDeferring)
        {
            return false;
        }

        _dirty.Add(channel);
        return true;
    }

    private void EndTransaction()
    {
        // Guards against an unmatched end that would push the depth below zero and stop every
        // later flush.
        if (_transactionDepth <= 0)
        {
            throw new InvalidOperationException("Server state transaction ended without a matching begin.");
        }

        _transactionDepth--;
        if (_transactionDepth == 0)
        {
            // Example: nested transactions of depth 2 then 1 flush only when the depth reaches 0,
            // and at most once per channel.
            Flush();
        }
    }

    private void Flush()
    {
        // A transaction that ends inside a publisher must not start a second flush on top of the
        // running one.
        if (_isFlushing)
        {
            return;
        }

        // With nothing marked, LastFlushChannels is reset so an earlier flush's list does not stay
        // visible.
        if (_dirty.Count == 0)
        {
            _lastFlushChannels = EmptyLastFlush;
            return;
        }

        _isFlushing = true;
        try
        {
            // Requests made while flushing publish immediately, so the dirty set is complete
            // after this ordered write pass.
            List<ServerStateChannel> flushed = new();
            foreach (ServerStateChannel channel in FlushOrder)
            {
                if (_dirty.Remove(channel))
                {
                    Publish(channel);
                    flushed.Add(channel);
                }
            }

            // Fail-fast extension point: a new deferred channel must choose its publish
            // position rather than being silently dropped by a no-op flush.
            if (_dirty.Count > 0)
            {
                // Reached only when a channel outside FlushOrder was deferred. _lastFlushChannels
                // is left as it was and the dirty marks stay in place.
                throw new InvalidOperationException(
                    "ServerStatePublishQueue channels have no FlushOrder slot: " + string.Join(", ", _dirty)
                );
            }

            _lastFlushChannels = flushed.Count == 0 ? EmptyLastFlush : flushed.ToArray();
        }
        finally
        {
            _isFlushing = false;
        }
    }

    private void Publish(ServerStateChannel channel)
    {
        // A marked channel with no publisher still counts as flushed. This can happen when a
        // channel is deferred but never registered.
        if (_publishers.TryGetValue(channel, out Action? publish))
        {
            publish();
        }
    }

    private sealed class TransactionScope : IDisposable
    {
        private readonly ServerStatePublishQueue _owner;
        private bool _disposed;

        public TransactionScope(ServerStatePublishQueue owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Disposing the scope more than once ends the transaction only once, so a repeated
            // using or Dispose call cannot unbalance the depth.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner.EndTransaction();
        }
    }
}
