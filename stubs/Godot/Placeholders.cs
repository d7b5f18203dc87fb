// Stand-in for the Godot engine's C# API: temporary homes of types that other files will own.
namespace Godot;

