namespace ButlersMansion.Game.Physics;

public static class PhysicsLayers
{
    /// <summary>
    /// Layer numbers are 1-based as in the editor; masks shift by number minus one, so layer 1 is
    /// 1u.
    /// </summary>
    public const int WorldStaticLayerNumber = 1;
    public const string WorldStaticLayerName = "world_static";
    public const uint WorldStatic = 1u << (WorldStaticLayerNumber - 1);

    public const int PlayerBodyLayerNumber = 2;
    public const string PlayerBodyLayerName = "player_body";
    public const uint PlayerBody = 1u << (PlayerBodyLayerNumber - 1);

    public const int ItemBodyLayerNumber = 3;
    public const string ItemBodyLayerName = "item_body";
    public const uint ItemBody = 1u << (ItemBodyLayerNumber - 1);

    public const int ItemPickupLayerNumber = 4;
    public const string ItemPickupLayerName = "item_pickup";
    public const uint ItemPickup = 1u << (ItemPickupLayerNumber - 1);

    public const int VoiceObstructionLayerNumber = 8;
    public const string VoiceObstructionLayerName = "voice_obstruction";
    public const uint VoiceObstruction = 1u << (VoiceObstructionLayerNumber - 1);

    /// <summary>
    /// Layer 16 gives mask 1u &lt;&lt; 15, which is 32768.
    /// </summary>
    public const int MurderTargetsLayerNumber = 16;
    public const string MurderTargetsLayerName = "murder_targets";
    public const uint MurderTargets = 1u << (MurderTargetsLayerNumber - 1);

    /// <summary>
    /// Every bit set, so this mask hits all 32 layers.
    /// </summary>
    public const uint All3D = uint.MaxValue;
    // Murder kill targets live on their own layer: own-body raycast and ground probes exclude
    // it so the victim's capsule can't occlude its own target, which is what made every hunt a
    // whiff ("Target not in line of sight").
    public const uint All3DExceptMurderTargets = All3D & ~MurderTargets;
}
