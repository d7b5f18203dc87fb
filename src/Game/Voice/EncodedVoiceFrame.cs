using System.Buffers.Binary;
using System.Collections.Concurrent;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Godot;
using NAudio.Wave;

namespace ButlersMansion.Game.Voice;

/// <summary>
/// Record equality compares Payload by array reference, not byte contents. Level01 is the frame's
/// loudness from 0 (silence) to 1 (full scale), measured before encoding.
/// </summary>
public readonly record struct EncodedVoiceFrame(uint Sequence, byte[] Payload, float Level01 = 0f);
