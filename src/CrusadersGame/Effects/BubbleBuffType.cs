namespace CrusadersGame.Effects
{
	/// <summary>
	/// Whether an effect bubble helps or hurts the heroes it is shown on.
	/// </summary>
	public enum BubbleBuffType
	{
		Buff,
		Debuff
	}
}
