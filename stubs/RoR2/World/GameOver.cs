// Stand-in for the game's end-of-run states and networking namespace: the state an ending names
// for its game-over screen, and the namespace of the game's network manager, which the plug-in
// imports but does not use.
namespace EntityStates.GameOver
{
    public partial class BaseGameOverControllerState : EntityState
    {
    }

    // Rolls the ending's closing content; the stand-in shows none.
    public partial class FinishEndingContent : BaseGameOverControllerState
    {
    }
}

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem
    {
    }
}
