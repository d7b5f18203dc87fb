/*
 * Lists the three ways the app can run: client, server, or listen host.
 */
namespace ButlersMansion.App;

public enum AppMode
{
    Client,
    Server,
    ListenHost
}
