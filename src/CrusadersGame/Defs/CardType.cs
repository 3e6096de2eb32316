namespace CrusadersGame.Defs
{
	/// <summary>
	/// What a chest card gives, which picks its type icon and its reveal.
	/// </summary>
	public enum CardType
	{
		Gold,
		Buff,
		Loot,
		Gear,
		Trinket,
		Warp,
		CraftingMaterial,
		Recipe,
	}
}
