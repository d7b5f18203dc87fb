/*
 * Delivery mode handed to the transport for each raw send.
 */
namespace ButlersMansion.Network.Transport;

public enum TransportDeliveryMode
{
    Reliable,
    Unreliable,
    Unsequenced
}
