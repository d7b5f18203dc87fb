/*
 * A transport whose network events are pumped by explicit Poll calls.
 */
namespace ButlersMansion.Network.Transport;

public interface IManualNetTransport
{
    void Poll();
}
