/*
 * Raises an event with a peer id on handshake and lists snapshot contributors.
 */
using System;
using System.Collections.Generic;

namespace ButlersMansion.Sessions;

public interface ISnapshotSource
{
    event Action<int> PeerHandshaked;
    IEnumerable<ISnapshotContributor> GetSnapshotContributors();
}
