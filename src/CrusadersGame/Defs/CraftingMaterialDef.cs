/*
 * Reads a crafting material from a data dictionary and turns it into a chest card. ReadData
 * localizes the name and description and sets the rarity and material type. GetChestCardDef then
 * copies those fields onto a new card, so it should run after ReadData; otherwise the card shows
 * only the defaults.
 */
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A crafting material that chests and missions give and crafting costs.
	/// </summary>
	public class CraftingMaterialDef : DataDef, IChestCardSource
	{
		public enum MaterialType
		{
			Common,
			LegendaryCatalyst,
			FreeLegendaryCraft
		}

		public string Name = string.Empty;
		public string Description = string.Empty;
		public int GraphicID;
		public Rarity RarityValue = Rarity.Common;
		public MaterialType Type = MaterialType.Common;

		public CraftingMaterialDef() : base(null) { }

		public CraftingMaterialDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// "type" is "common", "legendary_catalyst" or "free_legendary_craft".
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("description"))
				Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "description"));
			if (data.ContainsKey("graphic_id"))
				GraphicID = SafeRead.Int(data, "graphic_id");
			// ReadEnum turns the number into a Rarity, with Common given as its fallback.
			if (data.ContainsKey("rarity"))
				RarityValue = ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
			if (data.ContainsKey("type"))
			{
				// Any string other than the two named cases falls to Common, including "common"
				// and any misspelled value.
				switch (SafeRead.GetString(data, "type"))
				{
					case "legendary_catalyst":
						Type = MaterialType.LegendaryCatalyst;
						break;
					case "free_legendary_craft":
						Type = MaterialType.FreeLegendaryCraft;
						break;
					default:
						Type = MaterialType.Common;
						break;
				}
			}
		}

		public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign)
		{
			ChestCardDef card = new ChestCardDef();
			card.ChestCardType = CardType.CraftingMaterial;
			card.CardRarity = RarityValue;
			card.CardGraphic = GraphicID;
			card.CardName = Name;
			card.CardDescription = Description;
			// The card gets no effect source, so CardEffects stays empty, and CardMaterialAmount
			// keeps ChestCardDef's default of 1.
			card.CardMaterialID = ID;
			return card;
		}
	}
}
