/*
 * Draws a panel version of an ability slot: a 65-size icon in a container, a use button below it
 * that fires OnAbility, and a magnify overlay. Tapping the icon opens the ability info dialog
 * instead of using the ability. Its state follows the same rule as the bar items (Ready and not
 * Active and Available and a living hero), plus an inInstantCooldown flag. InstantCooldown sets
 * that flag to grey out and lock the slot for 0.7 seconds. Init, UpdateCooldownText, both campaign
 * handlers and the timer callback all recompute button and greyscale state from abilityDef, so
 * Init must run before any of them.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Core;

namespace CrusadersGame.GameScreen.UIComponents.AbilityBar
{
  public class AbilityPanelItem : global::Engine.Display.Drawable
  {
    public Action<AbilityPanelItem, AbilityDef> OnAbility;
    protected global::Engine.Display.DrawableButton backgroundButton = new global::Engine.Display.DrawableButton("UIPhone_Abilities_IconContainer");
    protected global::Engine.Display.DrawableButton useButton = new global::Engine.Display.DrawableButton("UIPhone_Abilities_UseButton");
    protected global::Engine.Display.Drawable cooldownText = new global::Engine.Display.Drawable();
    protected UniformScaledGraphic lockIcon = new UniformScaledGraphic("UI_LockIcon", 65, 65, 1f);
    /// <summary>
    /// HeroKilledEvent sets this to false when a linked hero is dead and not benched. Only an area
    /// change sets it back to true.
    /// </summary>
    private bool heroAlive = true;
    protected UniformScaledGraphic abilityIcon = new UniformScaledGraphic(65, 65, 1f);
    protected Drawable uglyMagnifyIcon = new Drawable("UIPhone_BenchMagnifyGlass");
    private CrusadersGameController gameController;
    protected AbilityDef abilityDef;
    protected int lastCooldownRemaining;
    private bool inInstantCooldown;
    private float cooldownTick;
    protected string cooldownTextFont = "Grobold14";

    public AbilityPanelItem(CrusadersGameController gameController)
    {
      this.gameController = gameController;
      this.addChild(this.backgroundButton);
      this.addChild(this.abilityIcon);
      this.addChild(this.lockIcon);
      this.addChild(this.cooldownText);
      this.addChild(this.useButton);
      this.addChild(this.uglyMagnifyIcon);
      // Non-English languages swap in a 78 by 36 green button with a localized label. It is
      // widened to the text width plus 10 when needed, so a 90-wide label gives 100.
      if (GameSettings.LanguageID != (int) Language.English)
      {
        this.useButton.background.LoadFromGraphicName("UIPhone_GenericGreenButton", -1, -1);
        this.useButton.MatchTextSize = false;
        this.useButton.SetWidth(78);
        this.useButton.SetHeight(36);
        this.useButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_inventory_dropdown_item_use_button"), "Grobold14", "left", 1f);
        if (this.useButton.Text.TextWidth > 78.0)
          this.useButton.SetWidth((int) this.useButton.Text.TextWidth + 10);
      }
      this.cooldownText.Y = 24f;
      this.abilityIcon.MouseEnabled = false;
      // The container opens the info dialog; using the ability goes through the use button only.
      this.backgroundButton.OnClick = new ButtonCallback(this.AbilityIconClicked);
      this.lockIcon.MouseChildren = false;
      this.lockIcon.MouseEnabled = false;
      this.lockIcon.X = 23f;
      this.lockIcon.Y = 18f;
      this.uglyMagnifyIcon.X = 0.0f;
      this.uglyMagnifyIcon.Y = 0.0f;
      this.uglyMagnifyIcon.MouseChildren = false;
      this.uglyMagnifyIcon.MouseEnabled = false;
      this.useButton.OnClick += new ButtonCallback(OnUseButtonClicked);
      gameController.ActiveCampaignData.EventDispatcher.HeroKilled += new ActiveCampaignEventDispatcher.EventHandler<Hero>(this.HeroKilledEvent);
      gameController.ActiveCampaignData.EventDispatcher.AreaChanged += new ActiveCampaignEventDispatcher.EventHandler<AreaLevel>(this.AreaChangedEvent);
    }

    private void AreaChangedEvent(ActiveCampaignData e, AreaLevel data)
    {
      this.heroAlive = true;
      this.useButton.Enabled = this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive);
      // The container is greyed while instantly cooling down, while not ready or while its hero is
      // dead.
      this.backgroundButton.background.GetSprite().Greyscale = this.inInstantCooldown || !this.abilityDef.Ready || !this.heroAlive;
    }

    private void HeroKilledEvent(ActiveCampaignData e, Hero hero)
    {
      if (!hero.InSeat)
        return;
      // Only the first dead, unbenched linked hero matters. If none is found, heroAlive keeps its
      // value.
      foreach (int heroId in this.abilityDef.HeroIDs)
      {
        Hero heroById = this.gameController.ActiveCampaignData.UserData.HeroHandler.GetHeroByID(heroId);
        if (!heroById.Alive && !heroById.Benched)
        {
          this.heroAlive = heroById.Alive;
          break;
        }
      }
      this.useButton.Enabled = this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive);
      this.backgroundButton.background.GetSprite().Greyscale = this.inInstantCooldown || !this.abilityDef.Ready || !this.heroAlive;
    }

    private void OnUseButtonClicked()
    {
      if (this.OnAbility == null)
        return;
      this.OnAbility(this, this.abilityDef);
    }

    protected void AbilityIconClicked()
    {
      GameDialogs.Instance.ShowAbilityInfoDialog(this.gameController, this.abilityDef);
    }

    public AbilityDef AbilityDef
    {
      get
      {
        return this.abilityDef;
      }
    }

    public virtual void Init(AbilityDef abilityDef)
    {
      this.abilityDef = abilityDef;
      this.abilityIcon.SetGraphicByID(abilityDef.Graphic);
      int available = abilityDef.Available ? 1 : 0;
      int active = abilityDef.Active ? 1 : 0;
      int ready = abilityDef.Ready ? 1 : 0;
      // The use button needs the normal rule and no instant cooldown. The icon greys on instant
      // cooldown or when unavailable; the container greys on instant cooldown, when not ready or
      // when the hero is dead.
      this.useButton.Enabled = !this.inInstantCooldown && (abilityDef.Ready && !abilityDef.Active && (abilityDef.Available && this.heroAlive));
      this.abilityIcon.Contents.GetSprite().Greyscale = this.inInstantCooldown || available == 0;
      this.backgroundButton.background.GetSprite().Greyscale = this.inInstantCooldown || !abilityDef.Ready || !this.heroAlive;
      this.removeChild(this.lockIcon);
      // The lock shows only for an unavailable ability whose hero is not merely benched.
      if (available == 0 && !abilityDef.AbilityUnlockedButHeroBenched)
        this.addChild(this.lockIcon);
      // Storing the cooldown first lets UpdateCooldownText spot a countdown that has just hit
      // zero.
      this.lastCooldownRemaining = abilityDef.CooldownRemaining;
      this.UpdateCooldownText();
      this.Layout();
    }

    public void Layout()
    {
      // The use button is centred under the container and nudged 2 units left. The countdown is
      // centred horizontally and bottom-aligned inside the container.
      this.useButton.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.useButton.Width) / 2.0) - 2f;
      this.useButton.Y = this.backgroundButton.Y + this.backgroundButton.Height;
      this.cooldownText.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.cooldownText.TextWidth) / 2.0);
      this.cooldownText.Y = (float) ((double) this.backgroundButton.Y + ((double) this.backgroundButton.Height - (double) this.cooldownText.TextHeight));
    }

    public virtual void UpdateCooldownText()
    {
      int cooldownRemaining = this.abilityDef.CooldownRemaining;
      if (cooldownRemaining > 0)
      {
        this.addChild(this.cooldownText);
        // With hours fixed at 0, minutes are not capped: 45 seconds shows 45, 125 shows 02:05 and
        // 3725 shows 62:05.
        int hours = 0;
        int minutes = cooldownRemaining / 60;
        int seconds = cooldownRemaining - hours * 60 * 60 - minutes * 60;
        string hoursText = hours <= 0 ? string.Empty : hours.ToString() + ":";
        if (hours > 0 && hours < 10)
          hoursText = "0" + hoursText;
        string minutesText = minutes <= 0 ? string.Empty : minutes.ToString() + ":";
        if (minutes > 0 && minutes < 10)
          minutesText = "0" + minutesText;
        string secondsText = seconds.ToString() + string.Empty;
        if (seconds < 10)
          secondsText = "0" + secondsText;
        this.cooldownText.SetText(hoursText + minutesText + secondsText, this.cooldownTextFont, "left", 1f);
      }
      else
      {
        this.removeChild(this.cooldownText);
        // When the countdown has just ended, Init rebuilds the slot. Init stores the new zero
        // cooldown, so its own nested refresh does not re-enter Init.
        if (this.lastCooldownRemaining > 0)
          this.Init(this.abilityDef);
      }
      this.useButton.Enabled = !this.inInstantCooldown && (this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive));
      this.backgroundButton.background.GetSprite().Greyscale = this.inInstantCooldown || !this.abilityDef.Ready || !this.heroAlive;
      this.lastCooldownRemaining = cooldownRemaining;
      // The text is re-centred on every refresh because its width changes as the digits change.
      this.cooldownText.X = (float) ((double) this.backgroundButton.X + ((double) this.backgroundButton.Width - (double) this.cooldownText.TextWidth) / 2.0);
    }

    public void Update(float timeElapsed)
    {
      // Refreshes once the accumulated time passes one second, then resets to zero; with steps of
      // 0.4 that is every third call.
      this.cooldownTick += timeElapsed;
      if (this.cooldownTick <= 1.0)
        return;
      this.cooldownTick = 0.0f;
      this.UpdateCooldownText();
    }

    public void InstantCooldown()
    {
      // Greys out and disables the slot at once. The timer later clears the flag and re-runs Init
      // to restore the real state.
      this.inInstantCooldown = true;
      this.useButton.Enabled = false;
      this.abilityIcon.Contents.GetSprite().Greyscale = true;
      this.backgroundButton.background.GetSprite().Greyscale = true;
      // The timer is created on first use and kept for later calls.
      if (this.instantCooldownTimer == null)
        this.instantCooldownTimer = new SimpleTimer();
      this.instantCooldownTimer.Start(0.7f, new SimpleTimerTick(InstantCooldownTimerDone), false);
    }

    private SimpleTimer instantCooldownTimer;

    private void InstantCooldownTimerDone()
    {
      this.inInstantCooldown = false;
      this.Init(this.abilityDef);
    }
  }
}
