namespace ButlersMansion.Game.Items;


/// <summary>
/// The avatar perspective used to select a server-published item view. First-person views
/// stay with their owner; third-person views include the owner and non-owner peers. Server
/// code never publishes the same view for both perspectives.
/// </summary>
public enum ItemViewPerspective : byte
{
    /// <summary>
    /// Stored as a byte; first person is zero and is the default.
    /// </summary>
    FirstPerson = 0,
    ThirdPerson = 1
}
