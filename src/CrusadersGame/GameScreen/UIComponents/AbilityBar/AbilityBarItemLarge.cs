/*
 * Expands the ability slot into a wide row: a 65-size icon with a use button beneath it, and a
 * tapered info box to its right. The box lists the required hero, the description, the duration
 * and the cooldown, plus a current-bonus line for Storm Rider. The class reuses the base class's
 * icon, lock, cooldown and hero-alive handling but replaces Init with its own text and tint setup.
 * Init ends by calling Layout because positions depend on text heights. The base cooldown refresh
 * calls this overridden Init when a countdown ends, so the whole row is rebuilt then.
 */
using Engine.Display;
using System;
using Engine.Core;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen.UIComponents.AbilityBar
{
  internal class AbilityBarItemLarge : AbilityBarItem
  {
    private global::Engine.Display.DrawableButton useButton = new global::Engine.Display.DrawableButton("UIPhone_Abilities_UseButton");
    private global::Engine.Display.Drawable infoBG = new global::Engine.Display.Drawable("UIPhone_Abilities_TapperedBackgroundBox");
    private global::Engine.Display.Drawable titleText;
    private global::Engine.Display.Drawable effectText = new global::Engine.Display.Drawable();
    private global::Engine.Display.Drawable durationText = new global::Engine.Display.Drawable();
    private global::Engine.Display.Drawable abilityCooldownText = new global::Engine.Display.Drawable();
    private global::Engine.Display.Drawable requireHeroText = new global::Engine.Display.Drawable();
    private global::Engine.Display.Drawable currentBonusText = new global::Engine.Display.Drawable();
    private CrusadersGameController controller;
    private bool showTitleText;

    public AbilityBarItemLarge(CrusadersGameController gameController, bool showUseButton = true)
      : base(gameController)
    {
      this.controller = gameController;
      // Turning off mouse input on the container and its background leaves the use button as the
      // only click path to AbilityClicked.
      this.backgroundButton.MouseEnabled = false;
      this.backgroundButton.background.MouseEnabled = false;
      this.backgroundButton.background.LoadFromGraphicName("UIPhone_Abilities_IconContainer", -1, -1);
      // Outside English the use button becomes a generic green button, 78 by 36, with a localized
      // label. It is widened to the text width plus 10 when the label is wider, so a 90-wide label
      // gives a 100-wide button.
      if (GameSettings.LanguageID != (int) Language.English)
      {
        this.useButton.background.LoadFromGraphicName("UIPhone_GenericGreenButton", -1, -1);
        this.useButton.MatchTextSize = false;
        this.useButton.SetWidth(78);
        this.useButton.SetHeight(36);
        this.useButton.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_dropdown_item_use_button"), "Verdana12", "left", 1f);
        if (this.useButton.Text.TextWidth > 78.0)
          this.useButton.SetWidth((int) this.useButton.Text.TextWidth + 10);
      }
      if (showUseButton)
        this.addChild(this.useButton);
      this.addChild(this.infoBG);
      if (this.showTitleText)
      {
        this.titleText = new global::Engine.Display.Drawable();
        this.addChild(this.titleText);
      }
      this.addChild(this.effectText);
      this.addChild(this.durationText);
      this.addChild(this.abilityCooldownText);
      this.addChild(this.requireHeroText);
      this.abilityIcon.SetSize(65, 65, 1f);
      this.lockIcon.SetSize(65, 65, 1f);
      int infoWidth = 380;
      this.infoBG.NineRect = new Rect(0.79f, 0.49f, 0.8f, 0.5f);
      this.infoBG.Width = (float) infoWidth;
      // Text wraps at 88 percent of the 380-wide box, about 334 units.
      this.effectText.TextAreaWidth = (float) (infoWidth * 0.879999995231628);
      this.durationText.TextAreaWidth = (float) (infoWidth * 0.879999995231628);
      this.abilityCooldownText.TextAreaWidth = (float) (infoWidth * 0.879999995231628);
      this.effectText.Tint = new Color(1f, 0.917f, 0.0f);
      this.durationText.Tint = new Color(1f, 0.917f, 0.0f);
      this.abilityCooldownText.Tint = new Color(1f, 0.917f, 0.0f);
      this.useButton.OnClick = new ButtonCallback(this.AbilityClicked);
      // Changing the inherited font makes every later UpdateCooldownText call draw the countdown
      // in this larger font.
      this.cooldownTextFont = "Grobold14";
      this.cooldownText.Tint = Color.red;
    }

    public override void Init(AbilityDef abilityDef, Hero hero)
    {
      // The bonus line is removed up front and re-added only for Storm Rider. Layout checks
      // whether the line is a child, so it skips the line for every other ability.
      this.removeChild(this.currentBonusText);
      this.abilityDef = abilityDef;
      this.abilityIcon.SetGraphicByID(abilityDef.Graphic);
      bool available = abilityDef.Available;
      bool active = abilityDef.Active;
      bool ready = abilityDef.Ready;
      // Here useButton follows Ready alone. backgroundButton is reset by the UpdateCooldownText
      // call below to the base rule, which also checks Active, Available and the hero.
      this.useButton.Enabled = ready;
      this.backgroundButton.Enabled = ready;
      // The lock is cleared first. It returns only when the ability is unavailable and not merely
      // unlocked with its hero benched. Unavailable icons are also greyed.
      this.removeChild(this.lockIcon);
      this.abilityIcon.Contents.GetSprite().Greyscale = !available;
      if (available)
      {
        if (this.showTitleText)
          this.titleText.Tint = Color.white;
        this.effectText.Tint = new Color(1f, 0.917f, 0.0f);
        this.durationText.Tint = new Color(1f, 0.917f, 0.0f);
        this.abilityCooldownText.Tint = new Color(1f, 0.917f, 0.0f);
        this.requireHeroText.Tint = new Color(0.73f, 0.73f, 0.73f);
        this.removeChild(this.lockIcon);
      }
      else
      {
        if (this.showTitleText)
          this.titleText.Tint = new Color(0.73f, 0.73f, 0.73f);
        this.effectText.Tint = new Color(0.73f, 0.73f, 0.73f);
        this.durationText.Tint = new Color(0.73f, 0.73f, 0.73f);
        this.abilityCooldownText.Tint = new Color(0.73f, 0.73f, 0.73f);
        this.requireHeroText.Tint = Color.red;
        if (!abilityDef.AbilityUnlockedButHeroBenched)
          this.addChild(this.lockIcon);
      }
      // Verdana12 is used when there is no title and Verdana11 when there is one.
      string key = !this.showTitleText ? "Verdana12" : "Verdana11";
      if (abilityDef.ID == AbilityDef.AbilityStormRider)
      {
        this.addChild(this.currentBonusText);
        this.currentBonusText.Tint = new Color(1f, 0.917f, 0.0f);
        string text = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": " + this.controller.ActiveCampaignData.UserData.StatHandler.StormRiderMult.ToString() + "%";
        EffectCollection effects = this.controller.UserData.AbilityHandler.AbilityBuffs.GetEffectsByDefID(AbilityDef.AbilityStormRider, true).Effects;
        // The gold bonus is appended only when the multiplicative value of storm_rider_gold_bonus,
        // starting from 1.0, ends above 1.0, meaning some effect raises it.
        if (effects.GetSingleEffectValue("storm_rider_gold_bonus", null, 1.0, EffectCombineMode.Multiplicative, new EffectQueryParams(this.controller, false, true, true, false, true, null), null) > 1.0)
          text = text + "      (Gold Bonus: " + Math.Round(controller.ActiveCampaignData.UserData.StatHandler.StormRiderGoldBonusMult).ToString() + "%)";
        this.currentBonusText.SetText(text, key, "left", 1f);
      }
      this.lastCooldownRemaining = abilityDef.CooldownRemaining;
      this.UpdateCooldownText();
      if (this.showTitleText)
        this.titleText.SetText(abilityDef.Name, "Grobold20", "left", 1f);
      string abilityDescription = this.controller.UserData.AbilityHandler.GetAbilityDescription(this.controller, abilityDef, hero, true);
      int? reLevelToRequiredLevel = new int?();
      if (hero != null)
      {
        // Finds the first upgrade, in order, that unlocks this ability and is purchased but whose
        // required level the hero no longer meets. It is matched by its effect string, for example
        // unlock_ability,12 for ID 12. Its required level goes into the re-level message.
        foreach (UpgradeDef allUpgradesOrdered in hero.AllUpgradesOrdered)
        {
          if (allUpgradesOrdered.EffectString == "unlock_ability," + abilityDef.ID && allUpgradesOrdered.IsPurchased && !allUpgradesOrdered.MeetsRequiredLevel(this.controller.ActiveCampaignData))
          {
            reLevelToRequiredLevel = new int?(allUpgradesOrdered.RequiredLevel);
            break;
          }
        }
      }
      // Without such an upgrade, the line names the ability's current active hero instead.
      if (reLevelToRequiredLevel.HasValue)
        this.requireHeroText.SetText("Re-level " + hero.Def.Name + " to Level " + reLevelToRequiredLevel.Value, key, "left", 1f);
      else
        this.requireHeroText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("requires_word") + " " + this.controller.ActiveCampaignData.UserData.AbilityHandler.GetActiveHeroForAbility(abilityDef.ID).Def.Name, key, "left", 1f);
      // Newlines become spaces so the description flows as one wrapped paragraph in the effect
      // text area.
      this.effectText.SetText(abilityDescription.Replace("\n", " "), key, "left", 1f);
      this.durationText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("duration_word") + ": " + this.controller.UserData.AbilityHandler.GetDurationText(abilityDef), key, "left", 1f);
      this.abilityCooldownText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cooldown_word") + ": " + this.controller.UserData.AbilityHandler.GetCooldownString(abilityDef), key, "left", 1f);
      // Layout runs last because it stacks lines by TextHeight, which reflects the text only after
      // SetText.
      this.Layout();
    }

    public override void UpdateCooldownText()
    {
      base.UpdateCooldownText();
      // Centres the countdown under the larger icon container instead of the base class's 30-wide
      // slot.
      this.cooldownText.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.cooldownText.TextWidth) / 2.0);
    }

    public void Layout()
    {
      // Centres the icon container vertically against the info box: a box 100 high and a container
      // 80 high give Y = 10.
      this.backgroundButton.Y = (float) (((double) this.infoBG.Height - (double) this.backgroundButton.Height) / 2.0);
      this.abilityIcon.Y = this.backgroundButton.Y;
      this.lockIcon.Y = this.abilityIcon.Y;
      this.useButton.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.useButton.Width) / 2.0);
      this.useButton.Y = this.backgroundButton.Y + this.backgroundButton.Height;
      // The info box starts 5 units right of the container. Text lines use a fixed x of 115 and
      // stack downward from y = 10, each starting where the previous one's height ends.
      this.infoBG.X = (float) ((double) this.backgroundButton.X + (double) this.backgroundButton.Width + 5.0);
      int textX = 115;
      float y = 10f;
      if (this.showTitleText)
      {
        this.titleText.X = (float) textX;
        this.titleText.Y = y;
        y = this.titleText.Y + this.titleText.TextHeight;
      }
      // getChildIndex is non-negative only while the bonus line is attached, which Init does only
      // for Storm Rider.
      if ((this.getChildIndex(this.currentBonusText)) >= 0)
      {
        this.currentBonusText.X = (float) textX;
        this.currentBonusText.Y = y;
        y = this.currentBonusText.Y + this.currentBonusText.TextHeight;
      }
      this.requireHeroText.X = (float) textX;
      this.requireHeroText.Y = y;
      float top = this.requireHeroText.Y + this.requireHeroText.TextHeight;
      this.effectText.X = (float) textX;
      this.effectText.Y = top;
      // Without a title, duration and cooldown stack below the effect text. With a title, duration
      // is right-aligned 10 units inside the box beside the effect line, and cooldown follows the
      // effect text.
      this.durationText.X = !this.showTitleText ? (float) textX : this.infoBG.X + this.infoBG.Width - this.durationText.TextWidth - 10f;
      this.durationText.Y = !this.showTitleText ? this.effectText.Y + this.effectText.TextHeight : (float) ((double) top + ((double) this.titleText.TextHeight - (double) this.durationText.TextHeight) / 2.0);
      this.abilityCooldownText.X = (float) textX;
      this.abilityCooldownText.Y = !this.showTitleText ? this.durationText.Y + this.durationText.TextHeight : this.effectText.Y + this.effectText.TextHeight;
      this.cooldownText.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.cooldownText.TextWidth) / 2.0);
      // The countdown is centred horizontally with its bottom edge on the container's bottom edge.
      this.cooldownText.Y = (float) ((double) this.backgroundButton.Y + ((double) this.backgroundButton.Height - (double) this.cooldownText.TextHeight));
    }
  }
}
