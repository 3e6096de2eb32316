using System;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.User;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A buff (potion and the like): an effect that runs for a while. The shared defs hold the
	/// definition; the user's copies (UserBuffHandler) also carry the stock, the time left and
	/// the effect while it runs.
	/// </summary>
	public class BuffDef : DataDef, IEffectSource, ICrusadersObject, CrusadersGame.GameScreen.UIComponents.IChestCardSource
	{
		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Graphic;
		public string EffectString = string.Empty;
		/// <summary>
		/// Seconds the buff runs, before duration effects.
		/// </summary>
		public int Duration;
		public Rarity RarityValue = Rarity.Common;
		/// <summary>
		/// Whether its time keeps running while the user is away.
		/// </summary>
		public bool ApplyOffline;
		/// <summary>
		/// Whether duration effects lengthen it.
		/// </summary>
		public bool ShouldBuffDuration = true;
		public bool ShowOnActiveBuffDisplay = true;
		public bool IsFromEvent;
		public bool IsFromMission;
		/// <summary>
		/// False for a buff that only comes from a pickup in the game.
		/// </summary>
		public bool IsUserBuff = true;

		// The user's state
		/// <summary>
		/// The effect string the server set for this user, replacing EffectString.
		/// </summary>
		public string UserEffectString;
		private int inventoryAmount;
		public float RemainingTime;
		public int TotalDuration;
		/// <summary>
		/// Seconds banked by pickups that were not picked up yet.
		/// </summary>
		public int ActiveBuffSavedTime;
		public Effect ActiveEffect;
		/// <summary>
		/// Uses clicked in the inventory that were not counted by the server yet.
		/// </summary>
		public int buffUseCount;
		/// <summary>
		/// Called when the stock changes.
		/// </summary>
		public Action<BuffDef> OnBuffChanged;

		public BuffDef() : base(null) { }

		public BuffDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public int InventoryAmount
		{
			get { return inventoryAmount; }
			set
			{
				inventoryAmount = value;
				if (OnBuffChanged != null)
					OnBuffChanged(this);
			}
		}

		public string CurrentEffectString
		{
			get { return string.IsNullOrEmpty(UserEffectString) ? EffectString : UserEffectString; }
		}

		/// <summary>
		/// False when the running campaign's rules switch this kind of buff off.
		/// </summary>
		public bool CanUse
		{
			get { return UserData.Instance.BuffHandler.CanUseBuffType(CrusadersUtils.EffectKey(CurrentEffectString)); }
		}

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
			if (data.ContainsKey("effect"))
				EffectString = SafeRead.GetString(data, "effect");
			if (data.ContainsKey("duration"))
				Duration = SafeRead.Int(data, "duration");
			if (data.ContainsKey("rarity"))
				RarityValue = ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
			if (data.ContainsKey("apply_offline"))
				ApplyOffline = SafeRead.Bool(data, "apply_offline");
			if (data.ContainsKey("should_buff_duration"))
				ShouldBuffDuration = SafeRead.Bool(data, "should_buff_duration");
			if (data.ContainsKey("show_on_active_buff_display"))
				ShowOnActiveBuffDisplay = SafeRead.Bool(data, "show_on_active_buff_display");
			if (data.ContainsKey("from_event"))
				IsFromEvent = SafeRead.Bool(data, "from_event");
			if (data.ContainsKey("from_mission"))
				IsFromMission = SafeRead.Bool(data, "from_mission");
		}

		/// <summary>
		/// Copies the definition; the user's state starts empty.
		/// </summary>
		public BuffDef Copy()
		{
			BuffDef ret = new BuffDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.Description = Description;
			ret.Graphic = Graphic;
			ret.EffectString = EffectString;
			ret.Duration = Duration;
			ret.RarityValue = RarityValue;
			ret.ApplyOffline = ApplyOffline;
			ret.ShouldBuffDuration = ShouldBuffDuration;
			ret.ShowOnActiveBuffDisplay = ShowOnActiveBuffDisplay;
			ret.IsFromEvent = IsFromEvent;
			ret.IsFromMission = IsFromMission;
			return ret;
		}

		public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign)
		{
			ChestCardDef card = new ChestCardDef();
			card.ChestCardType = CardType.Buff;
			card.CardRarity = RarityValue;
			card.CardGraphic = Graphic;
			card.CardName = Name;
			card.CardDescription = Description;
			card.CardDuration = Duration;
			card.CardEffectSource = this;
			card.CardEffects.Add(new ChestCardDef.EffectKeyInfo(CurrentEffectString));
			return card;
		}
	}
}
