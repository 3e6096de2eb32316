namespace CrusadersGame.Defs {
    using CrusadersGame.Effects;
    using CrusadersGame.Effects.Attributes;
    using CrusadersGame.GameScreen;
    using Events;

    /// <summary>
    /// Empty def type, with no fields or members.
    /// </summary>
    public class CustomDef {
    }
}
