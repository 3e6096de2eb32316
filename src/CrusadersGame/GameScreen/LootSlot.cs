namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// A crusader's gear slots, as loot defines number them; trinkets use none of them.
	/// </summary>
	public enum LootSlot
	{
		Weapon = 1,
		Armor = 2,
		Accessory = 3,
	}
}
