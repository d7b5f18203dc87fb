/*
 * Reports where a Steam app id file is, whether it existed beforehand, whether it was written, and
 * any error text.
 */
namespace ButlersMansion.Platform.Steam;

public sealed record SteamAppIdFileResult(
    string Path,
    bool Existed,
    bool Wrote,
    string ErrorMessage);
