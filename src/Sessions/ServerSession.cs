/*
 * Reports itself as the server and calls EnsureMatch once the base Session has run its own ready
 * step.
 */
namespace ButlersMansion.Sessions
{
    using Godot;

    public partial class ServerSession : Session
    {
        public override bool IsServer => true;

        public override void _Ready()
        {
            base._Ready();
            EnsureMatch();
        }
    }
}
