using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// An item: gear for one hero's slot, or a trinket (HeroID 0) that every hero shares. Its
	/// effects apply while it is owned. The user's copies (UserLootHandler) also carry how many
	/// are owned and the legendary level, which scales leveled effects.
	/// </summary>
	public class LootDef : DataDef, IEffectSource, IEffectLevelSource, ICrusadersObject, CrusadersGame.GameScreen.UIComponents.IChestCardSource
	{
		/// <summary>
		/// Text keys of the rarity names, indexed by rarity minus one (Common first).
		/// </summary>
		public static readonly string[] RarityKeys = new string[] { "rarity_common", "rarity_uncommon", "rarity_rare", "rarity_epic", "rarity_legendary" };

		/// <summary>
		/// One effect of the item. A leveled effect carries "$(level_amount)" in its string and
		/// a growth that gives the amount at the item's level.
		/// </summary>
		public class LootEffect
		{
			public string EffectString;
			public EffectStringLevelingParamInfo EffectLevelInfo;
			public LevelGrowth LevelGrowth;
			public EffectActionParser ActionParser;

			public LootEffect(LootDef loot, Dictionary<string, object> data)
			{
				EffectString = SafeRead.GetString(data, "effect");
				EffectLevelInfo = EffectStringLevelingParamInfo.TryGetEffectLevelInfo(EffectString, "$(level_amount)");
				LevelGrowth = LevelGrowth.ReadFromDetails(data, "growth", "base_amount", "factor", LevelGrowth.RoundMode.Round);
				ActionParser = new EffectActionParser(EffectString, loot);
			}

			/// <summary>
			/// The string effects are made from; the leveling parameter fills in the amount.
			/// </summary>
			public string BaseEffectString
			{
				get { return EffectString; }
			}
		}

		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Graphic;
		public int HeroID;
		public int SlotID;
		/// <summary>
		/// The trinket box a trinket shows in (1 to 4).
		/// </summary>
		public int GroupID;
		public Rarity RarityValue = Rarity.Common;
		public bool Golden;
		public int CraftingCostID;
		public List<LootEffect> Effects = new List<LootEffect>();

		/// <summary>
		/// What crafting this item costs. Linked in AllDataLoaded.
		/// </summary>
		public CraftingCostDef CraftingCost;
		/// <summary>
		/// Whether the user has the recipe to craft it.
		/// </summary>
		public bool HasRecipe;

		// The user's state
		public int Count = 1;
		public bool IsNewItem;
		private int legendaryLevel;

		public event Action<IEffectLevelSource> OnLevelChanged;

		public LootDef() : base(null) { }

		public LootDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public bool IsTrinket
		{
			get { return HeroID == 0; }
		}

		public int LegendaryLevel
		{
			get { return legendaryLevel; }
			set
			{
				legendaryLevel = value;
				if (OnLevelChanged != null)
					OnLevelChanged(this);
			}
		}

		/// <summary>
		/// The level leveled effects use: the legendary level, at least 1.
		/// </summary>
		public int Level
		{
			get { return Math.Max(1, legendaryLevel); }
		}

		/// <summary>
		/// "rarity" counts from 1 for Common; "effects" is a list of {"effect", and for a leveled
		/// effect "growth", "base_amount", "factor"}.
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
				Graphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("hero_id"))
				HeroID = SafeRead.Int(data, "hero_id");
			if (data.ContainsKey("slot_id"))
				SlotID = SafeRead.Int(data, "slot_id");
			if (data.ContainsKey("group_id"))
				GroupID = SafeRead.Int(data, "group_id");
			if (data.ContainsKey("rarity"))
				RarityValue = ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
			if (data.ContainsKey("golden"))
				Golden = SafeRead.Bool(data, "golden");
			if (data.ContainsKey("crafting_cost_id"))
				CraftingCostID = SafeRead.Int(data, "crafting_cost_id");
			if (data.ContainsKey("effects"))
			{
				Effects = new List<LootEffect>();
				foreach (Dictionary<string, object> effect in SafeRead.ListDictStrObj(data, "effects"))
				{
					Effects.Add(new LootEffect(this, effect));
				}
			}
		}

		public override void AllDataLoaded()
		{
			CraftingCost = CrusadersGameDataSet.Instance.GetCraftingCostDefByID(CraftingCostID);
		}

		/// <summary>
		/// The user's state of an owned item: "count" and "legendary_level".
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("count"))
				Count = SafeRead.Int(data, "count");
			if (data.ContainsKey("legendary_level"))
				LegendaryLevel = SafeRead.Int(data, "legendary_level");
		}

		/// <summary>
		/// Copies the definition (sharing the effects and crafting cost); the user's state starts
		/// fresh.
		/// </summary>
		public LootDef Copy()
		{
			LootDef ret = new LootDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.Description = Description;
			ret.Graphic = Graphic;
			ret.HeroID = HeroID;
			ret.SlotID = SlotID;
			ret.GroupID = GroupID;
			ret.RarityValue = RarityValue;
			ret.Golden = Golden;
			ret.CraftingCostID = CraftingCostID;
			ret.CraftingCost = CraftingCost;
			ret.HasRecipe = HasRecipe;
			ret.Effects = Effects;
			return ret;
		}

		/// <summary>
		/// Every item made for a hero (0 for trinkets).
		/// </summary>
		public static List<LootDef> GetLootForHero(int heroID)
		{
			return CrusadersGameDataSet.Instance.LootDefines.Where(loot => loot.HeroID == heroID).ToList();
		}

		public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign)
		{
			ChestCardDef card = new ChestCardDef();
			card.ChestCardType = IsTrinket ? CardType.Trinket : CardType.Gear;
			card.CardRarity = RarityValue;
			card.CardGolden = Golden;
			card.CardGraphic = Graphic;
			card.CardName = Name;
			card.CardDescription = Description;
			card.LegendaryLevel = LegendaryLevel;
			card.CardHeroID = HeroID;
			card.CardEffectSource = this;
			foreach (LootEffect effect in Effects)
			{
				EffectLevelingParam? levelingParam = null;
				if (effect.EffectLevelInfo != null)
				{
					levelingParam = new EffectLevelingParam() { Info = effect.EffectLevelInfo, LevelSource = this, Growth = effect.LevelGrowth };
				}
				card.CardEffects.Add(new ChestCardDef.EffectKeyInfo(effect.EffectString, null, levelingParam));
			}
			return card;
		}

		/// <summary>
		/// The card of the recipe to craft this item.
		/// </summary>
		public ChestCardDef GetRecipeChestCardDef(ActiveCampaignData activeCampaign)
		{
			ChestCardDef card = GetChestCardDef(activeCampaign);
			card.ChestCardType = CardType.Recipe;
			return card;
		}
	}
}
