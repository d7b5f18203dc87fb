/*
 * Keeps a time-sorted window of transform samples and turns a requested render time into one
 * transform. Add slots each sample in by timestamp and drops the oldest past capacity. TrySample
 * returns the oldest sample for times before the window and interpolates between the bracketing
 * pair for times inside it. For times after the newest sample it extrapolates from the last two
 * samples. Extrapolation is capped in duration and in linear and angular rate.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Match.Replication;

public sealed class RemoteTransformBuffer
{
    public const int DefaultMaxSampleCount = 16;
    public const ulong DefaultMaxExtrapolationMs = 100;
    public const float MaxAngularExtrapolationRadiansPerSecond = 4f * Mathf.Pi;
    private const int MinimumSampleCount = 2;
    private readonly int _maxSamples;
    private readonly List<RemoteTransformSample> _samples = new List<RemoteTransformSample>();

    public RemoteTransformBuffer(int maxSamples = DefaultMaxSampleCount)
    {
        // At least two samples are always kept because extrapolation needs a final pair, so a
        // requested size of 0 or 1 becomes 2.
        _maxSamples = Math.Max(MinimumSampleCount, maxSamples);
    }

    public int Count => _samples.Count;

    /// <summary>
    /// After this, TrySample returns this one sample unchanged for every render time until another
    /// is added.
    /// </summary>
    public void Reset(RemoteTransformSample sample)
    {
        _samples.Clear();
        _samples.Add(sample);
    }

    public void Add(RemoteTransformSample sample)
    {
        // The scan keeps samples ascending by TimeMs. An equal timestamp overwrites in place
        // without trimming. When full, a sample older than all others is inserted at index 0 and
        // immediately removed by TrimOldest.
        for (int i = 0; i < _samples.Count; i++)
        {
            if (sample.TimeMs == _samples[i].TimeMs)
            {
                _samples[i] = sample;
                return;
            }

            if (sample.TimeMs < _samples[i].TimeMs)
            {
                _samples.Insert(i, sample);
                TrimOldest();
                return;
            }
        }

        _samples.Add(sample);
        TrimOldest();
    }

    public bool TryGetLatest(out RemoteTransformSample sample)
    {
        if (_samples.Count == 0)
        {
            sample = default;
            return false;
        }

        // Since the list is sorted, this is the newest timestamp, not the most recently received
        // sample.
        sample = _samples[^1];
        return true;
    }

    public bool TrySample(ulong renderTimeMs, ulong maxExtrapolationMs, out RemoteTransformSample sample)
    {
        sample = default;

        if (_samples.Count == 0)
        {
            return false;
        }

        if (_samples.Count == 1)
        {
            sample = _samples[0];
            return true;
        }

        // No backward extrapolation: any render time at or before the oldest sample yields that
        // sample as-is.
        if (renderTimeMs <= _samples[0].TimeMs)
        {
            sample = _samples[0];
            return true;
        }

        // The first sample at or after the render time brackets it together with its predecessor.
        for (int i = 1; i < _samples.Count; i++)
        {
            RemoteTransformSample prev = _samples[i - 1];
            RemoteTransformSample curr = _samples[i];
            if (renderTimeMs <= curr.TimeMs)
            {
                sample = Interpolate(prev, curr, renderTimeMs);
                return true;
            }
        }

        // Only reached when the render time is past the newest sample.
        sample = Extrapolate(_samples[^2], _samples[^1], renderTimeMs, maxExtrapolationMs);
        return true;
    }

    private static RemoteTransformSample Interpolate(
        RemoteTransformSample prev,
        RemoteTransformSample curr,
        ulong renderTimeMs)
    {
        if (curr.TimeMs <= prev.TimeMs)
        {
            return curr;
        }

        // With prev at 100 ms, curr at 150 ms and render at 120 ms, t is 20/50 = 0.4. Fields not
        // lerped below are taken from curr.
        float t = (float)(renderTimeMs - prev.TimeMs) / (curr.TimeMs - prev.TimeMs);
        RemoteTransformSample sample = curr;
        sample.Position = prev.Position.Lerp(curr.Position, t);
        sample.Yaw = Mathf.LerpAngle(prev.Yaw, curr.Yaw, t);
        sample.Pitch = Mathf.LerpAngle(prev.Pitch, curr.Pitch, t);
        sample.LocomotionBlend = prev.LocomotionBlend.Lerp(curr.LocomotionBlend, t);
        return sample;
    }

    private static RemoteTransformSample Extrapolate(
        RemoteTransformSample prev,
        RemoteTransformSample curr,
        ulong renderTimeMs,
        ulong maxExtrapolationMs)
    {
        if (curr.TimeMs <= prev.TimeMs || renderTimeMs <= curr.TimeMs)
        {
            return curr;
        }

        // With curr at 200 ms and a 100 ms cap, a render time of 250 gives 50 ms, while 400 gives
        // 100 ms, so the prediction stops advancing.
        ulong overrunMs = Math.Min(renderTimeMs - curr.TimeMs, maxExtrapolationMs);
        if (overrunMs == 0)
        {
            return curr;
        }

        float sourceDeltaSeconds = (curr.TimeMs - prev.TimeMs) / 1000.0f;
        if (sourceDeltaSeconds <= 0.0f)
        {
            return curr;
        }

        float overrunSeconds = overrunMs / 1000.0f;
        Vector3 position = curr.Position;
        // Moving 0.5 units over 0.05 s gives a velocity of 10 units/s before clamping.
        Vector3 velocity = (curr.Position - prev.Position) / sourceDeltaSeconds;
        velocity = ClampVelocity(velocity);
        RemoteTransformSample sample = curr;
        sample.Position = position + (velocity * overrunSeconds);
        sample.Yaw = ExtrapolateAngle(prev.Yaw, curr.Yaw, sourceDeltaSeconds, overrunSeconds);
        float pitchVelocity = Mathf.Clamp(
            (curr.Pitch - prev.Pitch) / sourceDeltaSeconds,
            -MaxAngularExtrapolationRadiansPerSecond,
            MaxAngularExtrapolationRadiansPerSecond);
        // Pitch is extrapolated without wrapping and then held within the validator's pitch limit.
        // Yaw instead goes through NormalizeYaw.
        sample.Pitch = Mathf.Clamp(
            curr.Pitch + (pitchVelocity * overrunSeconds),
            -PlayerTransformValidator.MaxPitchRadians,
            PlayerTransformValidator.MaxPitchRadians);
        return sample;
    }

    private static Vector3 ClampVelocity(Vector3 velocity)
    {
        Vector2 horizontal = new Vector2(velocity.X, velocity.Z);
        // Horizontal speed is capped at 12 while keeping its direction. Vertical speed is clamped
        // separately to ±30.
        const float MaxHorizontalVelocity = 12.0f;
        if (horizontal.Length() > MaxHorizontalVelocity)
        {
            horizontal = horizontal.Normalized() * MaxHorizontalVelocity;
        }

        velocity.X = horizontal.X;
        velocity.Z = horizontal.Y;
        velocity.Y = Mathf.Clamp(velocity.Y, -30.0f, 30.0f);
        return velocity;
    }

    private static float ExtrapolateAngle(float prev, float curr, float sourceDeltaSeconds, float overrunSeconds)
    {
        // The yaw difference goes through NormalizeYaw before being divided into a rate, which is
        // then limited to ±4π rad/s.
        float angularVelocity = PlayerTransformValidator.NormalizeYaw(curr - prev) / sourceDeltaSeconds;
        angularVelocity = Mathf.Clamp(angularVelocity, -MaxAngularExtrapolationRadiansPerSecond, MaxAngularExtrapolationRadiansPerSecond);
        return PlayerTransformValidator.NormalizeYaw(curr + (angularVelocity * overrunSeconds));
    }

    private void TrimOldest()
    {
        // Removes from the front, which holds the oldest timestamps.
        while (_samples.Count > _maxSamples)
        {
            _samples.RemoveAt(0);
        }
    }
}
