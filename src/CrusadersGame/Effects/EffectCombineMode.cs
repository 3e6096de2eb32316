namespace CrusadersGame.Effects
{
	/// <summary>
	/// How effect amounts combine with the input: added, multiplied, or multiplied once with the
	/// pooled sum of the percentages.
	/// </summary>
	public enum EffectCombineMode
	{
		Additive,
		Multiplicative,
		MultiplicativeAddPools
	}
}
