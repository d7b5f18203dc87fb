// Stand-in for the Godot engine's C# API: the audio server (buses and effects, kept and read back),
// streams, generator playback with a bounded frame buffer, and players that keep their state. No
// sound device; the microphone is silent: a playing microphone stream feeds zero frames at the mix
// rate to the capture effects on its bus. Device lists hold "Default".
namespace Godot;

public static partial class AudioServer {
	public enum SpeakerMode { ModeStereo, Surround31, Surround51, Surround71 }

	private sealed class Bus {
		public string Name = "New Bus";
		public float VolumeDb;
		public bool Mute, Solo, Bypass;
		public StringName Send = "Master";
		public readonly List<(AudioEffect Effect, bool Enabled)> Effects = new();
	}

	/// <summary>
	/// Only Master exists at start, whereas Godot loads the project's default bus layout, so a bus
	/// named there gives -1 from GetBusIndex here until code adds and names it.
	/// </summary>
	private static readonly List<Bus> Buses = new() { new Bus { Name = "Master", Send = new StringName() } };
	private static readonly string[] Devices = { "Default" };
	private static string _outputDevice = "Default";
	private static string _inputDevice = "Default";

	public static string OutputDevice { get => _outputDevice; set => _outputDevice = Devices.Contains(value) ? value : "Default"; }
	public static string InputDevice { get => _inputDevice; set => _inputDevice = Devices.Contains(value) ? value : "Default"; }
	public static float PlaybackSpeedScale { get; set; } = 1f;

	public static int GetBusCount() { lock (Buses) return Buses.Count; }

	public static void SetBusCount(int amount) {
		lock (Buses) {
			amount = Math.Max(1, amount);
			while (Buses.Count > amount) Buses.RemoveAt(Buses.Count - 1);
			while (Buses.Count < amount) Buses.Add(new Bus { Name = UniqueName("New Bus") });
		}
	}

	public static void AddBus(int atPosition = -1) {
		lock (Buses) {
			var bus = new Bus { Name = UniqueName("New Bus") };
			if (atPosition < 0 || atPosition >= Buses.Count) Buses.Add(bus);
			else Buses.Insert(Math.Max(1, atPosition), bus);
		}
	}

	public static void RemoveBus(int index) {
		lock (Buses) if (index > 0 && index < Buses.Count) Buses.RemoveAt(index);
	}

	public static int GetBusIndex(StringName busName) {
		lock (Buses) return Buses.FindIndex(b => b.Name == busName.ToString());
	}

	public static void SetBusName(int busIdx, string name) => With(busIdx, b => b.Name = name);
	public static string GetBusName(int busIdx) => Read(busIdx, b => b.Name, string.Empty);
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => With(busIdx, b => b.VolumeDb = volumeDb);
	public static float GetBusVolumeDb(int busIdx) => Read(busIdx, b => b.VolumeDb, 0f);
	public static void SetBusVolumeLinear(int busIdx, float volumeLinear) => SetBusVolumeDb(busIdx, Mathf.LinearToDb(volumeLinear));
	public static float GetBusVolumeLinear(int busIdx) => Mathf.DbToLinear(GetBusVolumeDb(busIdx));
	public static void SetBusMute(int busIdx, bool enable) => With(busIdx, b => b.Mute = enable);
	public static bool IsBusMute(int busIdx) => Read(busIdx, b => b.Mute, false);
	public static void SetBusSolo(int busIdx, bool enable) => With(busIdx, b => b.Solo = enable);
	public static bool IsBusSolo(int busIdx) => Read(busIdx, b => b.Solo, false);
	public static void SetBusBypassEffects(int busIdx, bool enable) => With(busIdx, b => b.Bypass = enable);
	public static bool IsBusBypassingEffects(int busIdx) => Read(busIdx, b => b.Bypass, false);
	public static void SetBusSend(int busIdx, StringName send) => With(busIdx, b => b.Send = send);
	public static StringName GetBusSend(int busIdx) => Read(busIdx, b => b.Send, new StringName());

	public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1) => With(busIdx, b => {
		if (atPosition < 0 || atPosition >= b.Effects.Count) b.Effects.Add((effect, true));
		else b.Effects.Insert(atPosition, (effect, true));
	});

	public static void RemoveBusEffect(int busIdx, int effectIdx) => With(busIdx, b => {
		if (effectIdx >= 0 && effectIdx < b.Effects.Count) b.Effects.RemoveAt(effectIdx);
	});

	public static int GetBusEffectCount(int busIdx) => Read(busIdx, b => b.Effects.Count, 0);
	public static AudioEffect? GetBusEffect(int busIdx, int effectIdx) =>
		Read(busIdx, b => effectIdx >= 0 && effectIdx < b.Effects.Count ? b.Effects[effectIdx].Effect : null, null);
	public static void SetBusEffectEnabled(int busIdx, int effectIdx, bool enabled) => With(busIdx, b => {
		if (effectIdx >= 0 && effectIdx < b.Effects.Count) b.Effects[effectIdx] = (b.Effects[effectIdx].Effect, enabled);
	});
	public static bool IsBusEffectEnabled(int busIdx, int effectIdx) =>
		Read(busIdx, b => effectIdx >= 0 && effectIdx < b.Effects.Count && b.Effects[effectIdx].Enabled, false);

	/// <summary>
	/// Fixed at 48000 here; Godot reports the rate the audio driver runs at. The capture buffer
	/// length in frames and the microphone feed are both worked out from this value.
	/// </summary>
	public static float GetMixRate() => 48000f;
	/// <summary>
	/// Latency and mix timing always read 0 in this stub, since nothing is mixed; Godot measures
	/// them from the driver.
	/// </summary>
	public static double GetOutputLatency() => 0.0;
	public static double GetTimeToNextMix() => 0.0;
	public static double GetTimeSinceLastMix() => 0.0;
	public static SpeakerMode GetSpeakerMode() => SpeakerMode.ModeStereo;
	public static string[] GetOutputDeviceList() => (string[])Devices.Clone();
	public static string[] GetInputDeviceList() => (string[])Devices.Clone();
	public static void SetOutputDevice(string name) => OutputDevice = name;
	public static string GetOutputDevice() => OutputDevice;
	public static void SetInputDevice(string name) => InputDevice = name;
	public static string GetInputDevice() => InputDevice;
	/// <summary>What a playing microphone stream sends through the bus for that many seconds reaches its enabled capture effects.</summary>
	internal static void Record(StringName busName, double seconds) {
		List<AudioEffectCapture> captures;
		lock (Buses) {
			var bus = Buses.Find(b => b.Name == busName.ToString());
			if (bus is null || bus.Bypass) return;
			captures = bus.Effects.Where(e => e.Enabled).Select(e => e.Effect).OfType<AudioEffectCapture>().ToList();
		}
		foreach (var capture in captures) capture.Record(seconds);
	}

	/// <summary>
	/// Lock and Unlock do nothing here, unlike Godot, where they hold the audio thread; each bus
	/// call in this stub takes its own lock on the bus list instead.
	/// </summary>
	public static void Lock() { }
	public static void Unlock() { }

	private static string UniqueName(string wanted) {
		string name = wanted;
		for (int n = 1; Buses.Any(b => b.Name == name); n++) name = $"{wanted} {n}";
		return name;
	}

	private static void With(int busIdx, Action<Bus> action) {
		lock (Buses) if (busIdx >= 0 && busIdx < Buses.Count) action(Buses[busIdx]);
	}

	private static T Read<T>(int busIdx, Func<Bus, T> read, T fallback) {
		lock (Buses) return busIdx >= 0 && busIdx < Buses.Count ? read(Buses[busIdx]) : fallback;
	}
}

public partial class AudioEffect : Resource { }

/// <summary>Keeps the last BufferLength seconds of what passes through its bus; older frames are
/// discarded. Only the silent microphone passes, so every frame is zero.</summary>
public partial class AudioEffectCapture : AudioEffect {
	private long _available, _pushed, _discarded;
	private double _frameRemainder;

	public float BufferLength { get; set; } = 0.1f;
	public int GetFramesAvailable() { lock (this) return (int)_available; }
	public bool CanGetBuffer(int frames) => frames <= GetFramesAvailable();

	/// <summary>That many frames, or none when fewer are available.</summary>
	public Vector2[] GetBuffer(int frames) {
		lock (this) {
			if (frames <= 0 || frames > _available) return System.Array.Empty<Vector2>();
			_available -= frames;
			return new Vector2[frames];
		}
	}

	public void ClearBuffer() { lock (this) _available = 0; }
	public long GetBufferLengthFrames() => (long)(BufferLength * AudioServer.GetMixRate());
	public long GetDiscardedFrames() { lock (this) return _discarded; }
	public long GetPushedFrames() { lock (this) return _pushed; }

	internal void Record(double seconds) {
		lock (this) {
			double frames = seconds * AudioServer.GetMixRate() + _frameRemainder;
			long whole = (long)frames;
			_frameRemainder = frames - whole;
			_pushed += whole;
			_available += whole;
			long over = _available - GetBufferLengthFrames();
			if (over <= 0) return;
			_discarded += over;
			_available -= over;
		}
	}
}

public partial class AudioStream : Resource {
	/// <summary>
	/// Every stream reports length 0 here, unlike Godot's file streams, which give their real
	/// duration.
	/// </summary>
	public virtual double GetLength() => 0.0;
	public virtual bool IsMonophonic() => false;
	public virtual AudioStreamPlayback InstantiatePlayback() => new();

	/// <summary>Whether a playback of this stream ends after <see cref="GetLength"/> (file streams) or runs until stopped.</summary>
	internal virtual bool Ends => false;
}

/// <summary>A stream fed frame by frame through its <see cref="AudioStreamGeneratorPlayback"/>.</summary>
public partial class AudioStreamGenerator : AudioStream {
	public float MixRate { get; set; } = 44100f;
	public float BufferLength { get; set; } = 0.5f;
	public override AudioStreamPlayback InstantiatePlayback() => new AudioStreamGeneratorPlayback(Math.Max(1, (int)(BufferLength * MixRate)), MixRate);
}

public partial class AudioStreamMicrophone : AudioStream { }

/// <summary>Placeholder of a WAV file: no samples, length 0.</summary>
public partial class AudioStreamWav : AudioStream {
	internal override bool Ends => true;
}

/// <summary>Placeholder of an Ogg Vorbis file: no samples, length 0.</summary>
public partial class AudioStreamOggVorbis : AudioStream {
	public bool Loop { get; set; }
	internal override bool Ends => !Loop;
}

/// <summary>Placeholder of an MP3 file: no samples, length 0.</summary>
public partial class AudioStreamMP3 : AudioStream {
	public bool Loop { get; set; }
	internal override bool Ends => !Loop;
}

public partial class AudioStreamPlayback : RefCounted {
	/// <summary>The device takes frames: called by the playing player as time passes.</summary>
	internal virtual void Mix(int frames, bool playing) { }
}

public partial class AudioStreamPlaybackResampled : AudioStreamPlayback { }

/// <summary>A bounded buffer of BufferLength × MixRate frames, drained at the mix rate while its player plays.</summary>
public partial class AudioStreamGeneratorPlayback : AudioStreamPlaybackResampled {
	private readonly Vector2[] _frames;
	private int _start, _count, _skips;

	public AudioStreamGeneratorPlayback() : this(22050, 44100f) { }

	internal AudioStreamGeneratorPlayback(int capacity, float mixRate) {
		_frames = new Vector2[capacity];
		MixRate = mixRate;
	}

	internal float MixRate { get; }

	public bool PushFrame(Vector2 frame) {
		lock (_frames) {
			if (_count == _frames.Length) return false;
			_frames[(_start + _count++) % _frames.Length] = frame;
			return true;
		}
	}

	public bool PushBuffer(Vector2[] frames) {
		lock (_frames) {
			if (frames.Length > _frames.Length - _count) return false;
			foreach (var f in frames) _frames[(_start + _count++) % _frames.Length] = f;
			return true;
		}
	}

	public int GetFramesAvailable() { lock (_frames) return _frames.Length - _count; }
	public bool CanPushBuffer(int amount) => GetFramesAvailable() >= amount;
	public int GetSkips() { lock (_frames) return _skips; }

	public void ClearBuffer() {
		lock (_frames) _start = _count = 0;
	}

	internal override void Mix(int frames, bool playing) {
		if (frames <= 0) return;
		lock (_frames) {
			if (frames > _count && playing) _skips++;
			int taken = Math.Min(frames, _count);
			_start = (_start + taken) % _frames.Length;
			_count -= taken;
		}
	}
}

/// <summary>The play state the stream players share: position, playback, and the "finished" end.</summary>
internal sealed class AudioPlayState {
	private double _frameRemainder;

	public AudioStream? Stream;
	public AudioStreamPlayback? Playback;
	public double Position;
	public bool Playing;
	public bool Paused;

	public void SetStream(AudioStream? stream) {
		if (ReferenceEquals(stream, Stream)) return;
		Stop();
		Stream = stream;
	}

	public void Play(float from) {
		if (Stream is null) return;
		Playback = Stream.InstantiatePlayback();
		Position = Math.Max(0f, from);
		_frameRemainder = 0;
		Playing = true;
	}

	public void Stop() {
		Playing = false;
		Playback = null;
		Position = 0;
	}

	/// <summary>Advances by delta seconds, a microphone sending them through the bus; true when a stream with an end reached it.</summary>
	public bool Advance(double delta, float pitch, StringName bus) {
		if (!Playing || Paused || Stream is null) return false;
		double seconds = delta * Math.Max(0f, pitch);
		Position += seconds;
		if (Playback is AudioStreamGeneratorPlayback generator) {
			double frames = seconds * generator.MixRate + _frameRemainder;
			int whole = (int)frames;
			_frameRemainder = frames - whole;
			generator.Mix(whole, true);
		}
		if (Stream is AudioStreamMicrophone) AudioServer.Record(bus, seconds);
		// Since lengths are 0, a WAV or a non-looping Ogg Vorbis or MP3 stream stops and its
		// player raises finished on the first process step after Play, whatever the file's real
		// length.
		if (Stream.Ends && Position >= Stream.GetLength()) {
			Stop();
			return true;
		}
		return false;
	}
}

public partial class AudioStreamPlayer : Node, IInternalProcess {
	public enum MixTargetEnum { Stereo, Surround, Center }

	private readonly AudioPlayState _state = new();

	public AudioStream? Stream { get => _state.Stream; set => _state.SetStream(value); }
	public float VolumeDb { get; set; }
	public float VolumeLinear { get => Mathf.DbToLinear(VolumeDb); set => VolumeDb = Mathf.LinearToDb(value); }
	public float PitchScale { get; set; } = 1f;
	public bool Autoplay { get; set; }
	public bool StreamPaused { get => _state.Paused; set => _state.Paused = value; }
	public MixTargetEnum MixTarget { get; set; }
	public StringName Bus { get; set; } = "Master";
	public int MaxPolyphony { get; set; } = 1;

	public bool Playing {
		get => _state.Playing;
		set { if (value) Play(); else Stop(); }
	}

	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	/// <summary>
	/// Each Play makes a new playback that replaces the previous one whatever MaxPolyphony says,
	/// whereas Godot can keep up to MaxPolyphony voices of the stream sounding at once.
	/// </summary>
	public void Play(float fromPosition = 0f) => _state.Play(fromPosition);
	public void Stop() => _state.Stop();
	public void Seek(float toPosition) { if (_state.Playing) _state.Position = Math.Max(0f, toPosition); }
	public float GetPlaybackPosition() => (float)_state.Position;
	public bool HasStreamPlayback() => _state.Playback is not null;
	public AudioStreamPlayback? GetStreamPlayback() => _state.Playback;

	public override void _Notification(int what) {
		base._Notification(what);
		if (what == NotificationEnterTree && Autoplay && !_state.Playing) Play();
		else if (what == NotificationExitTree) Stop();
	}

	void IInternalProcess.InternalProcess(double delta) {
		if (_state.Advance(delta, PitchScale, Bus)) EmitSignal("finished");
	}
}

public partial class AudioStreamPlayer3D : Node3D, IInternalProcess {
	public enum AttenuationModelEnum { InverseDistance, InverseSquareDistance, Logarithmic, Disabled }

	private readonly AudioPlayState _state = new();

	public AudioStream? Stream { get => _state.Stream; set => _state.SetStream(value); }
	public float VolumeDb { get; set; }
	public float PitchScale { get; set; } = 1f;
	public bool Autoplay { get; set; }
	public bool StreamPaused { get => _state.Paused; set => _state.Paused = value; }
	public StringName Bus { get; set; } = "Master";
	/// <summary>
	/// Distance, attenuation and filter settings are only stored; Godot uses them to lower and
	/// filter the sound by its distance to the listener, which this stub never does.
	/// </summary>
	public float MaxDistance { get; set; }
	public float UnitSize { get; set; } = 10f;
	public float MaxDb { get; set; } = 3f;
	public AttenuationModelEnum AttenuationModel { get; set; }
	public float AttenuationFilterCutoffHz { get; set; } = 5000f;
	public float AttenuationFilterDb { get; set; } = -24f;
	public int MaxPolyphony { get; set; } = 1;

	public bool Playing {
		get => _state.Playing;
		set { if (value) Play(); else Stop(); }
	}

	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	public void Play(float fromPosition = 0f) => _state.Play(fromPosition);
	public void Stop() => _state.Stop();
	public void Seek(float toPosition) { if (_state.Playing) _state.Position = Math.Max(0f, toPosition); }
	public float GetPlaybackPosition() => (float)_state.Position;
	public bool HasStreamPlayback() => _state.Playback is not null;
	public AudioStreamPlayback? GetStreamPlayback() => _state.Playback;

	public override void _Notification(int what) {
		base._Notification(what);
		if (what == NotificationEnterTree && Autoplay && !_state.Playing) Play();
		else if (what == NotificationExitTree) Stop();
	}

	void IInternalProcess.InternalProcess(double delta) {
		if (_state.Advance(delta, PitchScale, Bus)) EmitSignal("finished");
	}
}
