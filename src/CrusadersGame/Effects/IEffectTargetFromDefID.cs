namespace CrusadersGame.Effects
{
	/// <summary>
	/// An effect owner that keeps a separate effect collection for each def ID (abilities,
	/// formation abilities, upgrades).
	/// </summary>
	public interface IEffectTargetFromDefID : IEffectOwner
	{
		IEffectOwner GetEffectsByDefID(int id);
	}
}
