/*
 * Bundles a connection's ping in milliseconds with local and remote quality values.
 */
namespace ButlersMansion.Network.Transport;

readonly record struct SteamConnectionStats(int PingMs, float QualityLocal, float QualityRemote);
