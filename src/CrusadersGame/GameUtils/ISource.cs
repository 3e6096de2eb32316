namespace CrusadersGame.GameUtils
{
    using CrusadersGame.GameScreen;

    /// <summary>
    /// An object that stands for a T: a hero's slot, an ability's owner, ...
    /// </summary>
    public interface ISource<T>
    {
        T GetAs();
    }

    /// <summary>
    /// An object that stands for a T which can only be found through the running game.
    /// </summary>
    public interface ISourceWithController<T>
    {
        T GetAs(CrusadersGameController controller);
    }
}
