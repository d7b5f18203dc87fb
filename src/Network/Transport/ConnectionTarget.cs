/*
 * Declares a memberless abstract record base, which is never instantiated directly.
 */
namespace ButlersMansion.Network.Transport;

public abstract record ConnectionTarget;
