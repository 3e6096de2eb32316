namespace CrusadersGame.Defs
{
	/// <summary>
	/// Which damage a hero's experience and disenchant multipliers raise: only DPS, or DPS and
	/// click damage both. Click marks a hero whose damage is click damage only.
	/// </summary>
	public enum HeroDamageType
	{
		DPS,
		All,
		Click
	}
}
