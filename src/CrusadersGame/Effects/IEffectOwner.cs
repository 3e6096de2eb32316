namespace CrusadersGame.Effects
{
	using CrusadersGame.GameUtils;

	/// <summary>
	/// Anything that holds effects in its own collection: the campaign, a hero, a slot, a monster,
	/// the area, ...
	/// </summary>
	public interface IEffectOwner : ICrusadersObject
	{
		EffectCollection Effects { get; }
	}
}
