/*
 * Declares a game action that also carries a settable Active flag.
 */
namespace CrusadersGame.GameScreen {
    using CrusadersGame.Actions;

    public interface IFormationTimedAction : GameAction {
        bool Active { get; set; }
    }
}
