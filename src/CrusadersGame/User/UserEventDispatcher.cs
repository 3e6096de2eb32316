using System.Collections.Generic;
using CrusadersGame.Defs;

namespace CrusadersGame.User
{
	/// <summary>
	/// Events about the user's own data (currencies, chests, buffs, saves), as opposed to the
	/// running campaign's events in ActiveCampaignEventDispatcher. Every handler receives the
	/// user this dispatcher was built with as its first argument.
	/// </summary>
	public class UserEventDispatcher
	{
		public delegate void EventHandler(UserData e);
		public delegate void EventHandler<T>(UserData e, T data);

		private UserData userData;

		public UserEventDispatcher(UserData userData)
		{
			this.userData = userData;
		}

		//when the idol count or idols spent change
		public event EventHandler IdolsChanged;

		public void FireIdolsChanged()
		{
			if (IdolsChanged != null)
				IdolsChanged(userData);
		}

		//when the red ruby count changes
		public event EventHandler RedRubiesChanged;

		public void FireRedRubiesChanged()
		{
			if (RedRubiesChanged != null)
				RedRubiesChanged(userData);
		}

		//when the chest counts change
		public event EventHandler ChestsUpdated;

		public void FireChestsUpdated()
		{
			if (ChestsUpdated != null)
				ChestsUpdated(userData);
		}

		//when rare chests were bought or added
		public event EventHandler RareChestsUpdated;

		public void FireRareChestsUpdated()
		{
			if (RareChestsUpdated != null)
				RareChestsUpdated(userData);
		}

		//when a chest was bought
		public event EventHandler BoughtNewChest;

		public void FireBoughtNewChest()
		{
			if (BoughtNewChest != null)
				BoughtNewChest(userData);
		}

		//when a normal chest was added
		public event EventHandler NormalChestAdded;

		public void FireNormalChestAdded()
		{
			if (NormalChestAdded != null)
				NormalChestAdded(userData);
		}

		//when a rare chest was added
		public event EventHandler RareChestAdded;

		public void FireRareChestAdded()
		{
			if (RareChestAdded != null)
				RareChestAdded(userData);
		}

		//when a buff timer ticks or changes
		public event EventHandler BuffCooldown;

		public void FireBuffCooldown()
		{
			if (BuffCooldown != null)
				BuffCooldown(userData);
		}

		//when an active buff ran out
		public event EventHandler BuffExpired;

		public void FireBuffExpired()
		{
			if (BuffExpired != null)
				BuffExpired(userData);
		}

		//when the buff inventory changed
		public event EventHandler BuffInventoryUpdated;

		public void FireBuffInventoryUpdated()
		{
			if (BuffInventoryUpdated != null)
				BuffInventoryUpdated(userData);
		}

		//when the user's event tokens changed
		public event EventHandler EventTokensChanged;

		public void FireEventTokensChanged()
		{
			if (EventTokensChanged != null)
				EventTokensChanged(userData);
		}

		//when the shown event token count changed
		public event EventHandler EventDisplayTokensChanged;

		public void FireEventDisplayTokensChanged()
		{
			if (EventDisplayTokensChanged != null)
				EventDisplayTokensChanged(userData);
		}

		//when a save was started
		public event EventHandler SaveStarted;

		public void FireSaveStarted()
		{
			if (SaveStarted != null)
				SaveStarted(userData);
		}

		//when a save went through
		public event EventHandler SaveFinished;

		public void FireSaveFinished()
		{
			if (SaveFinished != null)
				SaveFinished(userData);
		}

		//when the user is loaded and the login notifications are done
		public event EventHandler UserLoadedFinal;

		public void FireUserLoadedFinal()
		{
			if (UserLoadedFinal != null)
				UserLoadedFinal(userData);
		}

		//when the user signed up for the newsletter
		public event EventHandler NewsletterSignup;

		public void FireNewsletterSignup()
		{
			if (NewsletterSignup != null)
				NewsletterSignup(userData);
		}

		//when the credits were shown to the end
		public event EventHandler CreditsSeen;

		public void FireCreditsSeen()
		{
			if (CreditsSeen != null)
				CreditsSeen(userData);
		}

		//when crafting became available
		public event EventHandler CraftingEnabled;

		public void FireCraftingEnabled()
		{
			if (CraftingEnabled != null)
				CraftingEnabled(userData);
		}

		//when the list of daily quests changed
		public event EventHandler DailyQuestsChanged;

		public void FireDailyQuestsChanged()
		{
			if (DailyQuestsChanged != null)
				DailyQuestsChanged(userData);
		}

		//when a daily quest made progress
		public event EventHandler DailyQuestUpdated;

		public void FireDailyQuestUpdated()
		{
			if (DailyQuestUpdated != null)
				DailyQuestUpdated(userData);
		}

		//when a buff was activated
		public event EventHandler<BuffDef> BuffActivated;

		public void FireBuffActivated(BuffDef data)
		{
			if (BuffActivated != null)
				BuffActivated(userData, data);
		}

		//when an active buff got more time
		public event EventHandler<BuffDef> BuffCooldownIncreased;

		public void FireBuffCooldownIncreased(BuffDef data)
		{
			if (BuffCooldownIncreased != null)
				BuffCooldownIncreased(userData, data);
		}

		//when an item was gained
		public event EventHandler<LootDef> LootGained;

		public void FireLootGained(LootDef data)
		{
			if (LootGained != null)
				LootGained(userData, data);
		}

		//when an item was crafted
		public event EventHandler<LootDef> LootCrafted;

		public void FireLootCrafted(LootDef data)
		{
			if (LootCrafted != null)
				LootCrafted(userData, data);
		}

		//when normal chests were opened, with the number opened
		public event EventHandler<int> NormalChestOpened;

		public void FireNormalChestOpened(int data)
		{
			if (NormalChestOpened != null)
				NormalChestOpened(userData, data);
		}

		//when rare chests were opened, with the number opened
		public event EventHandler<int> RareChestOpened;

		public void FireRareChestOpened(int data)
		{
			if (RareChestOpened != null)
				RareChestOpened(userData, data);
		}

		//when chests of another type were opened; "amount" holds the number
		public event EventHandler<Dictionary<string, object>> GenericChestOpened;

		public void FireGenericChestOpened(Dictionary<string, object> data)
		{
			if (GenericChestOpened != null)
				GenericChestOpened(userData, data);
		}

		//when the count of a chest type changed, with the chest type id
		public event EventHandler<int> GenericChestUpdated;

		public void FireGenericChestUpdated(int data)
		{
			if (GenericChestUpdated != null)
				GenericChestUpdated(userData, data);
		}

		//when the world is reset, with the upgrade that asked for it (or null)
		public event EventHandler<UpgradeDef> GameReset;

		public void FireGameReset(UpgradeDef data)
		{
			if (GameReset != null)
				GameReset(userData, data);
		}
	}
}
