namespace CrusadersGame.Effects
{
	using CrusadersGame.GameUtils;

	/// <summary>
	/// Anything that gives effects: a hero, an upgrade, a formation ability, a buff, ...
	/// </summary>
	public interface IEffectSource : ICrusadersObject
	{
	}
}
