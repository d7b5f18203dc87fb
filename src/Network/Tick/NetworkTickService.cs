/*
 * Turns Godot's variable frame updates into fixed 30 Hz network ticks using a time accumulator.
 * Each step raises Tick and advances CurrentTick, and the node exposes itself as Instance while it
 * is in the tree.
 */
using System;
using Godot;
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Network.Tick;

public partial class NetworkTickService : Node
{
    public const float TickRate = 30f;
    public const float TickInterval = 1f / TickRate;

    [Export]
    public int MaxTicksPerFrame { get; set; } = 5;

    public static NetworkTickService Instance { get; private set; }

    public ulong CurrentTick { get; private set; }

    public event Action Tick;

    private float _accumulator;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;
    }

    public override void _Process(double delta)
    {
        _accumulator += (float)delta;

        int ticksThisFrame = 0;
        // Clamping to at least 1 means a frame can always run at least one tick.
        int maxTicks = Math.Max(1, MaxTicksPerFrame);

        while (_accumulator >= TickInterval && ticksThisFrame < maxTicks)
        {
            _accumulator -= TickInterval;
            CurrentTick++;
            ticksThisFrame++;

            Tick?.Invoke();
        }

        if (_accumulator >= TickInterval)
        {
            Log.Warn(
                "NetworkTick",
                $"Dropped tick catch-up after {ticksThisFrame} ticks; frame delta was {delta:F3}s"
            );
            // Leftover time is discarded rather than carried over. For example, a 0.5 s frame
            // holds 15 intervals; with the cap of 5, the other 10 are dropped.
            _accumulator = 0f;
        }
    }
}
