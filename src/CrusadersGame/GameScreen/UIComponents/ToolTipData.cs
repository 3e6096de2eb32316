/*
 * Collects the text and numbers that one tooltip shows. The BuildFrom overload that matches the
 * hovered thing fills it: a buff, upgrade, hero level-up, ability, talent, achievement, objective
 * or special event. The getters read the values back. The fields are nullable, so a reader can
 * tell a value that was never set apart from zero or false. No overload clears fields it does not
 * write, so an instance reused across builds keeps earlier values; ActiveBuffBox, for one,
 * rebuilds the same instance on every cooldown tick. InitCard marks the data as a chest card and
 * keeps the card def.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.User;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class ToolTipData
	{
		string name;
		string description;
		string bigDescription;
		string heroProperties;
		string effect;
		Rarity? itemRarity;
		double? cost;

		bool? costMet;
		int? requiredLevel;
		bool? requiredLevelMet;
		int? buffTimeRemaining;
		double? userAmount;
		double? requiredAmount;

		bool isCard;

		string currentLevelDescription;
		string nextLevelDescription;
		int? maxLevel;
		/// <summary>
		/// AddFailedRequirement creates this list only when it first needs it, so it stays null
		/// when nothing failed. It is never emptied here, so repeated talent builds on one instance
		/// append to it again.
		/// </summary>
		List<string> failedRequirements;
		double? idolCost;
		bool? idolCostMet;
		int? minHeight;
		int? minWidth;
		string overrideFont;
		CrusadersGameController controller;
		ChestCardDef cardDef;

		public ToolTipData( CrusadersGameController controller )
		{
			this.controller = controller;
		}

		public string	Name			=>	name;
		public string	Description		=>	description;
		public string	BigDescription	=>	bigDescription;
		public string	HeroProperties	=>	heroProperties;
		public string	Effect			=>	effect;
		public Rarity?	ItemRarity		=>	itemRarity;
		public double?	Cost			=>	cost;
		public bool?	CostMet			=>	costMet;
		public int?		RequiredLevel	=>	requiredLevel;
		public bool?	RequiredLevelMet=>	requiredLevelMet;

		public int?		BuffTimeRemaining => buffTimeRemaining;

		public double?	UserAmount 	=>	userAmount;
		public double?	RequiredAmount =>	requiredAmount;

		public bool IsCard =>	isCard;

		public string	CurrentLevelDescription	=>	currentLevelDescription;
		public string	NextLevelDescription	=>	nextLevelDescription;
		public int?		MaxLevel				=>	maxLevel;
		public List<string> FailedRequirements	=>	failedRequirements;
		void AddFailedRequirement( string desc )
		{
			if( failedRequirements == null ) { failedRequirements = new List<string>(); }
			failedRequirements.Add( desc );
		}

		public double? IdolCost =>	idolCost;
		public bool? IdolCostMet =>	idolCostMet;

		public int? MinHeight => minHeight;
		public int? MinWidth => minWidth;
		public string OverrideFont => overrideFont;

		public ChestCardDef CardDef => cardDef;

		public void InitCard( ChestCardDef cardDef )
		{
			isCard = true;
			this.cardDef = cardDef;
		}

		public void InitCard( IChestCardSource cardSource, bool isBlocked = false )
		{
			isCard = true;

			// The def is taken from the source for the active campaign, and the blocked flag is
			// written onto that returned def object itself.
			cardDef = cardSource.GetChestCardDef( controller.ActiveCampaignData );
			cardDef.IsCurrentlyBlocked = isBlocked;
		}

		public void BuildFrom( string name, string description, Hero hero )
		{
			this.name = name;
			this.description = description;
		}

		public void BuildFromDescription( string bigDescription, string overrideFont = null )
		{
			this.bigDescription = bigDescription;
			this.overrideFont = overrideFont;
			// Zero minimum sizes are set only here; the other builds leave MinWidth and MinHeight
			// as they were.
			minWidth = 0;
			minHeight = 0;
		}

		public void BuildFrom( LootDef lootDef, bool isBlocked = false )
		{
			// Loot fills only the card fields; name, description and effect are left untouched.
			InitCard( lootDef, isBlocked );
		}

		public void BuildFrom( AchievementDef achievementDef )
		{
			name = achievementDef.Name;
			description = achievementDef.Description;

			// UserAmount and RequiredAmount together give the progress figure, such as 40 of 100.
			userAmount = controller.UserData.AchievementHandler.GetUserAchievementValue( achievementDef.ID );
			requiredAmount = achievementDef.RequiredAchievementValue;

			EffectDescription effectDes = new EffectDescription( controller );
			// The effect text comes from the achievement's effect string, through an
			// EffectDescription built without a hero or buff.
			effectDes.InitFromEffectString( achievementDef.EffectString, null );
			effect = effectDes.GetDescription();
		}

		public void BuildFrom( string name, string description, int? timeRemaining, Rarity? rarity, string effect )
		{
			this.name = name;
			this.description = description;

			this.buffTimeRemaining = timeRemaining;
			this.itemRarity = rarity;
			this.effect = effect;
		}

		public void BuildFrom( BuffDef buffDef, bool isCard = false, bool isActive = true)
		{
			if (isCard)
			{
				InitCard( buffDef );
			}
			name = buffDef.Name;
			description = buffDef.Description;

			// The cast truncates, so 12.7 seconds left shows as 12.
			this.buffTimeRemaining = (int)buffDef.RemainingTime;
			this.itemRarity = buffDef.RarityValue;

			// Effect text is built when the buff can be used, or when the tooltip is not for an
			// active buff. An active buff that cannot be used shows the localized cannot-use text
			// instead.
			if(buffDef.CanUse || !isActive)
			{
				EffectDescription effectDes = new EffectDescription( controller, buffDef );
				effectDes.InitFromEffectString( buffDef.CurrentEffectString, null );
				effect = effectDes.GetDescription();
			}
			else
			{
				effect = CrusadersGameDataSet.Instance.GetTextDefineByKey("active_buff_tooltip_cannot_use");
			}
		}

		public void BuildFrom( UpgradeDef upgradeDef, double gold, Hero hero = null )
		{
			name = upgradeDef.Name;

			// cost
			if( !upgradeDef.IsPurchased )
			{
				// Cost is filled only for upgrades not yet purchased. costMet compares with <=, so
				// a cost of 100 with 100 gold counts as met.
				cost = upgradeDef.GetFinalCost( controller.ActiveCampaignData );
				costMet = cost <= gold;
			}

			// description
			description = upgradeDef.Description;

			// required level
			requiredLevel = upgradeDef.RequiredLevel;

			// Without a hero, RequiredLevelMet stays null so the tooltip can leave out the level
			// check; the check itself reads the active campaign data.
			if( hero != null )
			{
				requiredLevelMet = upgradeDef.MeetsRequiredLevel( controller.ActiveCampaignData );
			}

			// effect
			EffectDescription effectDes = new EffectDescription( controller, hero );
			effectDes.InitFromEffectString( upgradeDef.EffectString, null );
			effect = effectDes.GetDescription();
		}

		public void BuildFrom( Hero hero, LevelUpProperties levelUpProperties )
		{
			name = hero.Def.Name;

			// Each stat line is added only when its increase is positive, and every line ends in a
			// newline, so a hero that gains only DPS and HP gets two lines.
			heroProperties = levelUpProperties.ClickDamageIncrease <= 0 ? string.Empty :
							CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_click_dmg_increase") + ": " + Utils.FormatBigNumber(levelUpProperties.ClickDamageIncrease) + "\n";
			heroProperties += levelUpProperties.DPSIncrease <= 0 ? string.Empty	:
							CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_dps_increase") + ": " + Utils.FormatBigNumber(levelUpProperties.DPSIncrease) + "\n";
			heroProperties += levelUpProperties.BaseClickDamageIncrease <= 0 ? string.Empty :
							CrusadersGameDataSet.Instance.GetTextDefineByKey("base_click_dmg_increase") + ": " + Utils.FormatBigNumber(levelUpProperties.BaseClickDamageIncrease) + "\n";
			heroProperties += levelUpProperties.BaseDPSIncrease <= 0 ? string.Empty :
							CrusadersGameDataSet.Instance.GetTextDefineByKey("base_dps_increase") + ": " + Utils.FormatBigNumber(levelUpProperties.BaseDPSIncrease) + "\n";
			heroProperties += levelUpProperties.HPIncrease <= 0 ? string.Empty :
							CrusadersGameDataSet.Instance.GetTextDefineByKey("hp_increase") + ": " + Utils.FormatBigNumber(levelUpProperties.HPIncrease) + "\n";

			// The description lists the three modifier-key buy hints, one per line.
			description = CrusadersGameDataSet.Instance.GetTextDefineByKey("shift_click_buy") + "\n" +
							CrusadersGameDataSet.Instance.GetTextDefineByKey("shift_ctrl_buy") + "\n" +
							CrusadersGameDataSet.Instance.GetTextDefineByKey("ctrl_buy");
		}

		public void BuildFrom( AbilityDef abilityDef, Hero hero = null )
		{
			name = abilityDef.Name;
			description = abilityDef.Description;
			effect = controller.UserData.AbilityHandler.GetAbilityDescription( controller, abilityDef, hero, false );
			// Effect becomes the ability description, followed by the duration and then the
			// cooldown, each after a blank line.
			effect += "\n\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("duration_word") + ":" +
				controller.UserData.AbilityHandler.GetDurationText( abilityDef );
			effect += "\n\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("cooldown_word") + ":" +
				controller.UserData.AbilityHandler.GetCooldownString( abilityDef );
		}

		public void BuildFrom( ObjectiveDef objectiveDef )
		{
			name = objectiveDef.Name;
			description = objectiveDef.Description;
		}

		public void BuildFrom( TalentDef talentDef )
		{
			UserTalentHandler talentHandler = controller.UserData.TalentHandler;
			name = talentDef.Name;
			int curLevel = talentHandler.GetTalentLevel( talentDef.ID );
			// At level 0 there is no current level to describe, so CurrentLevelDescription keeps
			// its earlier value, which is null on a fresh instance.
			if( curLevel > 0 )
			{
				currentLevelDescription = talentDef.GetDescription( curLevel );
			}
			// A null NumLevels is treated like a maxed talent, with no next level and no idol
			// cost. Otherwise, at level 3 of 5, the next-level text and cost are for level 4.
			if( talentDef.NumLevels != null && curLevel < talentDef.NumLevels.Value )
			{
				nextLevelDescription = talentDef.GetDescription( curLevel + 1 );
				idolCost = talentDef.GetCostToBuyLevel( curLevel + 1 );
				// The comparison is strict, so the cost counts as met only when ResetCurrency
				// exceeds it; 50 against a cost of 50 is not met.
				idolCostMet = idolCost < controller.UserData.ResetCurrency;
			}
			else
			{
				nextLevelDescription = null;
				idolCost = null;
				idolCostMet = null;
			}
			maxLevel = talentDef.NumLevels;
			int requiredArea = talentDef.GetRequiredArea();
			// The area requirement is checked against the best area completed across all
			// campaigns.
			if( requiredArea > controller.UserData.StatHandler.HighestAreaCompletedOverAllCampaigns )
			{
				AddFailedRequirement( CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_max_area_completed") + " " + requiredArea );
			}
			// Each requirement entry pairs a met flag (First) with display text (Second). The
			// entries are for the next level, and only the unmet ones are recorded.
			var requirements = talentHandler.GetRequirementInfo( talentDef.ID, talentHandler.GetTalentLevel( talentDef.ID ) + 1 );
			foreach( var requirement in requirements )
			{
				if( !requirement.First )
				{
					AddFailedRequirement( requirement.Second );
				}
			}
		}

		public void BuildFrom( SpecialEvent.SpecialEventHandler specialEvent, HeroDef hero )
		{
			Hero heroObj = controller.ActiveCampaignData.HeroHandler.GetHeroByID(hero.ID);
			EffectDescription effectDes = new EffectDescription( controller,  heroObj );
			// The special event must have an entry for this hero, because the dictionary indexer
			// is used without a check.
			List<string> effects = specialEvent.EffectsByCrusader[hero.ID];
			description = string.Empty;
			foreach( string effect in effects )
			{
				// One EffectDescription is re-initialised for each effect string, and the
				// resulting descriptions are joined with no separator.
				effectDes.InitFromEffectString( effect, null );
				description += effectDes.GetDescription();
			}
		}
	}
}
