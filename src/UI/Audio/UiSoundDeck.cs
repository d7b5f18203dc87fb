/*
 * Plays short UI sound effects for the controls in a Godot node tree. BindTree walks a tree
 * children-first and hands each control to a Bind method chosen by its type. Each Bind method
 * records an "instanceId:binding" key in _bindings, so binding the same node twice is skipped, and
 * it stores a detach action in _unbinders. Play looks up a fixed spec, applies a per-kind cooldown
 * and lazily creates one AudioStreamPlayer per kind under the owner node. UnbindTree undoes the
 * bindings for a subtree, while Dispose undoes all of them and frees the players.
 */
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Audio
{
public sealed class UiSoundDeck : System.IDisposable
{
    private const string AudioRoot = "res://assets/audio/sfx/ui_misc/";

    /// <summary>
    /// Each entry gives a file under AudioRoot, a base volume in dB and a cooldown in milliseconds.
    /// Play ignores any kind that has no entry here.
    /// </summary>
    private static readonly Dictionary<UiSoundKind, SoundSpec> Sounds =
        new()
        {
            [UiSoundKind.Hover] = new("mansion_ui_hover_wood_pin_04.wav", -13.0f, 45),
            [UiSoundKind.Select] = new("mansion_ui_select_brass_latch_01.wav", -7.0f, 70),
            [UiSoundKind.Back] = new("mansion_ui_back_paper_fold_02.wav", -9.0f, 90),
            [UiSoundKind.Tab] = new("mansion_ui_tab_paper_tab_01.wav", -9.0f, 80),
            [UiSoundKind.Slider] = new("mansion_ui_slider_tiny_gear_tooth_01.wav", -16.0f, 55),
            [UiSoundKind.Move] = new("mansion_ui_move_parchment_shift_03.wav", -13.0f, 80),
            [UiSoundKind.Denied] = new("mansion_ui_denied_locked_knob_01.wav", -8.0f, 140),
            // The chat ping reuses the paper tab, quieter, with a longer gap so a burst of lines
            // pings once.
            [UiSoundKind.ChatMessage] = new("mansion_ui_tab_paper_tab_01.wav", -14.0f, 250),
        };

    private readonly Node _owner;
    private readonly Dictionary<UiSoundKind, AudioStreamPlayer> _players = [];
    /// <summary>
    /// Holds the Time.GetTicksMsec value of the last play that went through for each kind, which
    /// the cooldown check reads.
    /// </summary>
    private readonly Dictionary<UiSoundKind, ulong> _lastPlayed = [];
    /// <summary>
    /// Keys look like "1234:button:Select", built from the node's instance id and the binding name.
    /// </summary>
    private readonly HashSet<string> _bindings = [];
    /// <summary>
    /// Per node instance id, the binding keys and the actions that detach their handlers, so
    /// UnbindTree can undo exactly what the Bind methods attached.
    /// </summary>
    private readonly Dictionary<ulong, List<(string Key, System.Action Detach)>> _unbinders = [];

    public UiSoundDeck(Node owner)
    {
        _owner = owner;
    }

    public void BindTree(Node root)
    {
        foreach (var child in root.GetChildren())
            BindTree(child);

        // OptionButton and CheckBox both derive from BaseButton, so their cases must come before
        // the BaseButton case. If BaseButton came first, an OptionButton would never get its
        // item-selected sound.
        switch (root)
        {
            case OptionButton option:
                BindOptionButton(option);
                break;
            case CheckBox checkBox:
                BindButton(checkBox);
                break;
            case BaseButton button:
                BindButton(button);
                break;
            case HSlider slider:
                BindSlider(slider);
                break;
            case TabContainer tabContainer:
                BindTabs(tabContainer);
                break;
            case LineEdit lineEdit:
                BindFocusMove(lineEdit);
                break;
            case TextEdit textEdit:
                BindFocusMove(textEdit);
                break;
        }
    }

    public void BindButton(BaseButton button, UiSoundKind pressedSound = UiSoundKind.Select)
    {
        // The key includes pressedSound, so binding one button with Select and again with Back
        // counts as two bindings. Both handler sets then play on each press.
        var key = $"button:{pressedSound}";
        if (!MarkBound(button, key))
            return;

        // Disabled is read when the event fires, so a button that is enabled later plays its
        // normal sounds without being bound again.
        System.Action entered = () => Play(button.Disabled ? UiSoundKind.Denied : UiSoundKind.Hover);
        System.Action pressed = () => Play(button.Disabled ? UiSoundKind.Denied : pressedSound);
        button.MouseEntered += entered;
        button.Pressed += pressed;
        AddUnbinder(button, key, () =>
        {
            button.MouseEntered -= entered;
            button.Pressed -= pressed;
        });
    }

    public void BindOptionButton(OptionButton option)
    {
        if (!MarkBound(option, "option"))
            return;

        System.Action entered = () => Play(option.Disabled ? UiSoundKind.Denied : UiSoundKind.Hover);
        System.Action pressed = () => Play(option.Disabled ? UiSoundKind.Denied : UiSoundKind.Select);
        // Choosing an item plays Move, while opening the popup plays Select through Pressed.
        OptionButton.ItemSelectedEventHandler selected = _ => Play(UiSoundKind.Move);
        option.MouseEntered += entered;
        option.Pressed += pressed;
        option.ItemSelected += selected;
        AddUnbinder(option, "option", () =>
        {
            option.MouseEntered -= entered;
            option.Pressed -= pressed;
            option.ItemSelected -= selected;
        });
    }

    public void BindSlider(HSlider slider)
    {
        if (!MarkBound(slider, "slider"))
            return;

        System.Action entered = () => Play(UiSoundKind.Hover);
        // ValueChanged fires on every step of a drag, and the 55 ms Slider cooldown thins the
        // resulting ticks.
        Godot.Range.ValueChangedEventHandler changed = _ => Play(UiSoundKind.Slider);
        slider.MouseEntered += entered;
        slider.ValueChanged += changed;
        AddUnbinder(slider, "slider", () =>
        {
            slider.MouseEntered -= entered;
            slider.ValueChanged -= changed;
        });
    }

    public void BindTabs(TabContainer tabs)
    {
        if (!MarkBound(tabs, "tabs"))
            return;

        TabContainer.TabChangedEventHandler changed = _ => Play(UiSoundKind.Tab);
        tabs.TabChanged += changed;
        AddUnbinder(tabs, "tabs", () => tabs.TabChanged -= changed);
    }

    public void BindFocusMove(Control control)
    {
        if (!MarkBound(control, "focus"))
            return;

        System.Action entered = () => Play(UiSoundKind.Move);
        control.FocusEntered += entered;
        AddUnbinder(control, "focus", () => control.FocusEntered -= entered);
    }

    /// <summary>
    /// Detaches every sound handler this deck attached to <paramref name="root"/> and its
    /// descendants and forgets those bindings, so the nodes can be freed or bound again.
    /// </summary>
    public void UnbindTree(Node root)
    {
        foreach (var child in root.GetChildren())
            UnbindTree(child);

        // Remove both fetches the list and drops it, so a second UnbindTree call on the same node
        // does nothing. Nodes that were never bound return here.
        if (!_unbinders.Remove(root.GetInstanceId(), out var unbinders))
            return;

        foreach (var (key, detach) in unbinders)
        {
            detach();
            // Forgetting the key lets a later Bind call attach the handlers again.
            _bindings.Remove(key);
        }
    }

    /// <summary>
    /// Detaches every handler the deck attached and stops and frees its players, as its owner
    /// leaves.
    /// </summary>
    public void Dispose()
    {
        foreach (var unbinders in _unbinders.Values)
        {
            foreach (var (_, detach) in unbinders)
                detach();
        }

        _unbinders.Clear();
        _bindings.Clear();
        foreach (var player in _players.Values)
        {
            // A player already freed elsewhere is skipped rather than touched.
            if (!GodotObject.IsInstanceValid(player))
                continue;
            player.Stop();
            player.QueueFree();
        }

        _players.Clear();
        _lastPlayed.Clear();
    }

    public void Play(UiSoundKind kind, float volumeOffsetDb = 0)
    {
        if (!Sounds.TryGetValue(kind, out var sound))
            return;

        // For example, with the 45 ms Hover cooldown and a play at 1000, a call at 1030 is dropped
        // (30 < 45) and a call at 1050 plays.
        var now = Time.GetTicksMsec();
        if (_lastPlayed.TryGetValue(kind, out var last) && now - last < sound.CooldownMs)
            return;

        var player = GetPlayer(kind, sound);
        // When the stream did not load, this returns before _lastPlayed is set, so no cooldown
        // starts.
        if (player.Stream is null)
            return;

        _lastPlayed[kind] = now;
        // With one player per kind, a new play cuts off the previous sound of the same kind.
        if (player.Playing)
            player.Stop();

        // The offset adds to the base volume, so Select at -7 dB with an offset of -3 plays at -10
        // dB.
        player.VolumeDb = sound.VolumeDb + volumeOffsetDb;
        // Pitch varies randomly in [0.97, 1.03) so that repeated sounds vary slightly.
        player.PitchScale = 0.97f + ((float)System.Random.Shared.NextDouble() * 0.06f);
        player.Play();
    }

    private AudioStreamPlayer GetPlayer(UiSoundKind kind, SoundSpec sound)
    {
        if (_players.TryGetValue(kind, out var existing))
            return existing;

        // A player is created only the first time a kind plays, and later calls reuse it from
        // _players.
        var stream = GD.Load<AudioStream>(AudioRoot + sound.FileName);
        var player = new AudioStreamPlayer
        {
            Name = $"UiSfx{kind}",
            Stream = stream,
            Bus = SettingsService.ResolveBus("Sfx"),
            VolumeDb = sound.VolumeDb,
        };
        // The player lives under the owner node, so it stays in the owner's tree until Dispose
        // frees it.
        _owner.AddChild(player);
        _players[kind] = player;
        return player;
    }

    private void AddUnbinder(Node node, string binding, System.Action detach)
    {
        var id = node.GetInstanceId();
        if (!_unbinders.TryGetValue(id, out var unbinders))
        {
            unbinders = [];
            _unbinders[id] = unbinders;
        }

        // A node freed meanwhile has dropped its handlers with its signals already, so it is left
        // alone.
        unbinders.Add(($"{id}:{binding}", () =>
        {
            if (GodotObject.IsInstanceValid(node))
                detach();
        }));
    }

    private bool MarkBound(Node node, string binding)
    {
        // HashSet.Add returns false for a key that is already present, which is how every Bind
        // method detects a repeat.
        return _bindings.Add($"{node.GetInstanceId()}:{binding}");
    }

    /// <summary>
    /// CooldownMs is a ulong so it compares directly with the difference of GetTicksMsec values.
    /// </summary>
    private readonly record struct SoundSpec(string FileName, float VolumeDb, ulong CooldownMs);
}
}
