using System.Buffers.Binary;
using System.Collections.Concurrent;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Godot;
using NAudio.Wave;
using Steamworks;
using Steamworks.Data;

namespace ButlersMansion.Game.Voice;

/// <summary>
/// Record equality compares Payload by array reference, not byte contents.
/// </summary>
public readonly record struct EncodedVoiceFrame(uint Sequence, byte[] Payload);
