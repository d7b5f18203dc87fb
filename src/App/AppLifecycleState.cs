/*
 * Names the app's session stages, from idle through connected, disconnecting or error.
 */
namespace ButlersMansion.App;

internal enum AppLifecycleState
{
    Idle,
    Connecting,
    Hosting,
    Handshaking,
    Connected,
    Disconnecting,
    Error
}
