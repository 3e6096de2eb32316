namespace CrusadersGame.Effects
{
	/// <summary>
	/// An effect source that keeps the active effect handlers of its effects itself, so they
	/// outlive the single effect that created them.
	/// </summary>
	public interface IPersistentActiveEffectOwner
	{
		ActiveEffectHandlerSource GetActiveEffectSource();
	}
}
