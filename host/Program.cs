/*
 * Builds the game from project.godot, steps it until quit, and returns its exit code.
 */
using ButlersMansion.Host;

return GameHost.Start(args).Run();
