namespace CrusadersGame.GameUtils
{
    /// <summary>
    /// A game object that CrusadersObjects can look at as another kind of game object, through
    /// the ISource interfaces it implements.
    /// </summary>
    public interface ICrusadersObject
    {
    }
}
