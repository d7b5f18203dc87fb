/*
 * Plays a footstep sound for one pawn when the replication layer reports a footstep from that
 * pawn's owning peer. Initialize subscribes to the replication event and Shutdown unsubscribes.
 * Each matching packet picks the clip, sets the volume and adds a slight pitch offset, and
 * attenuation is turned off so the packet's volume is what is heard.
 */
using ButlersMansion.Match.Replication;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using Godot.Collections;

namespace ButlersMansion.Game.Pawn;

public partial class FootstepEmitter : AudioStreamPlayer3D
{
    [Export]
    public Array<AudioStream> FootstepClips { get; set; } = new();

    private PlayerPawn? _pawn;
    private FootstepReplication? _footstepReplication;

    public override void _Ready()
    {
        // Only a bus left unset or on Master is rerouted to the resolved Sfx bus; a bus chosen in
        // the editor is kept.
        if (string.IsNullOrWhiteSpace(Bus) || Bus == "Master")
            Bus = ButlersMansion.Core.Settings.SettingsService.ResolveBus("Sfx");
        AttenuationModel = AttenuationModelEnum.Disabled;
        MaxDistance = 0.0f;
    }

    public void Initialize(PlayerPawn pawn, FootstepReplication footstepReplication)
    {
        _pawn = pawn;
        _footstepReplication = footstepReplication;
        _footstepReplication.FootstepReceived += OnFootstepReceived;
    }

    public void Shutdown()
    {
        if (_footstepReplication is not null && GodotObject.IsInstanceValid(_footstepReplication))
            _footstepReplication.FootstepReceived -= OnFootstepReceived;
    }

    private void OnFootstepReceived(FootstepEventPacket packet)
    {
        if (packet.PeerId != _pawn!.OwnerPeerId)
            return;

        PlayFootstep(packet);
    }

    private void PlayFootstep(FootstepEventPacket packet)
    {
        if (FootstepClips.Count == 0)
            return;

        // PosMod wraps any index into range, negative ones included: index -1 with four clips
        // plays clip 3.
        var clipIndex = Mathf.PosMod(packet.ClipIndex, FootstepClips.Count);
        Stream = FootstepClips[clipIndex];
        VolumeDb = packet.VolumeDb;
        MaxDistance = 0.0f;
        // Pitch cycles with the clip index: index 0 gives 0.97, 1 gives 1.0 and 2 gives 1.03, then
        // the pattern repeats.
        PitchScale = 1.0f + ((clipIndex % 3) - 1) * 0.03f;
        Play();
    }
}
