namespace ButlersMansion.Game.World.Interactions;

public interface IClientInteractable
{
    /// <summary>
    /// The id this entry reports as <see cref="Ui.Hud.InteractTarget.ObjectId"/> in its descriptor —
    /// the hand's wheel tick and StarMenu button are dispatched back by that id, so it's how those
    /// presentations find this entry. Server-authoritative objects point this at
    /// <see cref="IWorldObjectEventEmitter.ObjectId"/>; client-local-only objects keep a stable
    /// entry-local id. Must never come back empty — a fallback guid would be a factory bug.
    /// </summary>
    string EffectiveObjectId { get; }

    /// <summary>
    /// Pure presentation query: the same shape a relevant server object's <c>GetDescriptor(ctx)</c>
    /// returns, but with no server, network, or local-prediction side effects. Called once a frame
    /// over the rared candidate set; never send packets, open local UI, or play audio here.
    /// </summary>
    InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx);
}
