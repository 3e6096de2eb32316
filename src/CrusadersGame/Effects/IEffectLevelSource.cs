namespace CrusadersGame.Effects
{
	using System;

	/// <summary>
	/// Something with a level that leveled effect parameters grow with (a legendary item, ...).
	/// </summary>
	public interface IEffectLevelSource
	{
		int Level { get; }

		/// <summary>
		/// Fired with the source itself whenever its level changes.
		/// </summary>
		event Action<IEffectLevelSource> OnLevelChanged;
	}
}
