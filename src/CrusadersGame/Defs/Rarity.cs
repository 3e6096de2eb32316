namespace CrusadersGame.Defs
{
	/// <summary>
	/// Loot and card rarity. The server sends it 1-based (1 = Common), and the card colour tables
	/// are indexed by the value, so the order must stay Trash to Legendary.
	/// </summary>
	public enum Rarity
	{
		Trash = 0,
		Common = 1,
		Uncommon = 2,
		Rare = 3,
		Epic = 4,
		Legendary = 5,
		/// <summary>
		/// Older name for Legendary.
		/// </summary>
		Blue = Legendary,
	}
}
