/*
 * Declares an empty class with no members in the definitions namespace.
 */
namespace CrusadersGame.Defs {
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;

    public class CustomDef {
    }
}
