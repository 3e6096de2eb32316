using System.Collections.Generic;
using CrusadersGame.Effects;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// What one chest card shows: its type, rarity, picture, name, texts and effects. Loot, buffs
	/// and crafting materials build one for themselves (GetChestCardDef); the server's chest loot
	/// builds one per card (UserLootHandler.ChestLootDetails).
	/// </summary>
	public class ChestCardDef
	{
		/// <summary>
		/// One effect line of a card: an effect string with its data, or plain text when the
		/// card has no effect source.
		/// </summary>
		public struct EffectKeyInfo
		{
			public string EffectString;
			public Dictionary<string, object> EffectData;
			public EffectLevelingParam? LevelingParam;

			public EffectKeyInfo(string effectString, Dictionary<string, object> effectData = null, EffectLevelingParam? levelingParam = null)
			{
				EffectString = effectString;
				EffectData = effectData;
				LevelingParam = levelingParam;
			}
		}

		public CardType ChestCardType = CardType.Loot;
		public Rarity CardRarity = Rarity.Common;
		public bool CardGolden;
		public int CardGraphic;
		public string CardName = string.Empty;
		public string CardDescription = string.Empty;
		/// <summary>
		/// Seconds a buff card lasts; 0 for cards that do not run out.
		/// </summary>
		public int CardDuration;
		public int LegendaryLevel;
		public int CardHeroID;
		public int CardMaterialID;
		public int CardMaterialAmount = 1;
		/// <summary>
		/// What the server did with the card ("equip", "disenchant", "none", ...).
		/// </summary>
		public string CardLootAction = "none";
		/// <summary>
		/// Cards with equal tags stack together when shown.
		/// </summary>
		public string ChestActionTag = string.Empty;
		public bool IsCurrentlyBlocked;
		/// <summary>
		/// The def whose effects the card describes, or null to show CardEffects as plain text.
		/// </summary>
		public IEffectSource CardEffectSource;
		public List<EffectKeyInfo> CardEffects = new List<EffectKeyInfo>();

		public ChestCardDef()
		{
		}

		/// <summary>
		/// A single plain text effect line.
		/// </summary>
		public static List<EffectKeyInfo> BasicEffectString(string text)
		{
			return new List<EffectKeyInfo> { new EffectKeyInfo(text) };
		}

		/// <summary>
		/// Takes over everything another card shows; the action and tag stay.
		/// </summary>
		protected void CopyDetails(ChestCardDef other)
		{
			ChestCardType = other.ChestCardType;
			CardRarity = other.CardRarity;
			CardGolden = other.CardGolden;
			CardGraphic = other.CardGraphic;
			CardName = other.CardName;
			CardDescription = other.CardDescription;
			CardDuration = other.CardDuration;
			LegendaryLevel = other.LegendaryLevel;
			CardHeroID = other.CardHeroID;
			CardMaterialID = other.CardMaterialID;
			CardMaterialAmount = other.CardMaterialAmount;
			IsCurrentlyBlocked = other.IsCurrentlyBlocked;
			CardEffectSource = other.CardEffectSource;
			CardEffects = new List<EffectKeyInfo>(other.CardEffects);
		}
	}
}
