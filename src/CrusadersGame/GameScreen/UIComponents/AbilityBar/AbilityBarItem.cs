/*
 * Draws one small ability slot: an icon, a lock overlay when the ability is unavailable, and a
 * countdown while it is on cooldown, over a button that forwards clicks through OnAbility. Whether
 * the slot is clickable follows one rule: Ready and not Active and Available and a living hero.
 * That rule is recomputed in Init, in the cooldown refresh and in both campaign handlers. Init
 * must run before anything else, because the handlers, the tooltip and Update all read abilityDef.
 * Update limits the text refresh to about once per second, and when a countdown reaches zero the
 * item re-inits itself.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;
using System;

namespace CrusadersGame.GameScreen.UIComponents.AbilityBar
{
  public class AbilityBarItem : global::Engine.Display.Drawable
  {
    public Action<AbilityBarItem, AbilityDef> OnAbility;
    protected global::Engine.Display.DrawableButton backgroundButton = new global::Engine.Display.DrawableButton("PowerBarItemBackground");
    protected global::Engine.Display.Drawable cooldownText = new global::Engine.Display.Drawable();
    protected UniformScaledGraphic lockIcon = new UniformScaledGraphic("UI_LockIcon", 30, 30, 1f);
    /// <summary>
    /// HeroKilledEvent is the only place that clears this flag and AreaChangedEvent the only place
    /// that restores it. A dead linked hero therefore keeps the slot disabled until the area
    /// changes.
    /// </summary>
    private bool heroAlive = true;
    protected UniformScaledGraphic abilityIcon = new UniformScaledGraphic(30, 30, 1f);
    private ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();
    private CrusadersGameController gameController;
    private ToolTipData toolTipData;
    protected AbilityDef abilityDef;
    protected int lastCooldownRemaining;
    private float cooldownTick;
    protected string cooldownTextFont = "Verdana9";

    public AbilityBarItem(CrusadersGameController gameController)
    {
      this.gameController = gameController;
      this.addChild(this.backgroundButton);
      this.addChild(this.abilityIcon);
      this.addChild(this.lockIcon);
      this.addChild(this.cooldownText);
      this.cooldownText.Y = 24f;
      this.abilityIcon.MouseEnabled = false;
      this.backgroundButton.OnClick = new ButtonCallback(this.AbilityClicked);
      this.toolTipData = new ToolTipData(gameController);
      this.backgroundButton.background.Events.MouseEnter += new DrawableEventDispatcher.EventHandler(this.ShowToolTip);
      this.backgroundButton.background.Events.MouseExit += new DrawableEventDispatcher.EventHandler(this.HideToolTip);
      gameController.ActiveCampaignData.EventDispatcher.HeroKilled += new ActiveCampaignEventDispatcher.EventHandler<Hero>(this.HeroKilledEvent);
      gameController.ActiveCampaignData.EventDispatcher.AreaChanged += new ActiveCampaignEventDispatcher.EventHandler<AreaLevel>(this.AreaChangedEvent);
      this.lockIcon.MouseChildren = false;
      this.lockIcon.MouseEnabled = false;
    }

    private void AreaChangedEvent(ActiveCampaignData e, AreaLevel data)
    {
      this.heroAlive = true;
      this.backgroundButton.Enabled = this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive);
    }

    private void HeroKilledEvent(ActiveCampaignData e, Hero hero)
    {
      if (!hero.InSeat)
        return;
      // The first linked hero that is dead but not benched sets heroAlive to false. If no hero
      // qualifies, the flag keeps its previous value.
      foreach (int heroId in this.abilityDef.HeroIDs)
      {
        Hero heroById = this.gameController.ActiveCampaignData.UserData.HeroHandler.GetHeroByID(heroId);
        if (!heroById.Alive && !heroById.Benched)
        {
          this.heroAlive = heroById.Alive;
          break;
        }
      }
      this.backgroundButton.Enabled = this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive);
    }

    private void ShowToolTip(global::Engine.Display.Drawable e)
    {
      // The tooltip is built from the ability alone, with no hero, and is shown at this item's
      // screen position on the dialog UI layer.
      this.toolTipData.BuildFrom(this.abilityDef, (Hero) null);
      this.coloredGameToolTip.Init(this.toolTipData);
      this.coloredGameToolTip.Show(Engine.Dialogs.DialogManager.Instance.GetUILayer(), this.ScreenX, this.ScreenY);
    }

    private void HideToolTip(global::Engine.Display.Drawable e)
    {
      this.coloredGameToolTip.Hide();
    }

    protected void AbilityClicked()
    {
      if (this.OnAbility == null)
        return;
      this.OnAbility(this, this.abilityDef);
    }

    public AbilityDef AbilityDef
    {
      get
      {
        return this.abilityDef;
      }
    }

    public virtual void Init(AbilityDef abilityDef, Hero hero)
    {
      this.abilityDef = abilityDef;
      this.abilityIcon.SetGraphicByID(abilityDef.Graphic);
      int available = abilityDef.Available ? 1 : 0;
      int active = abilityDef.Active ? 1 : 0;
      int ready = abilityDef.Ready ? 1 : 0;
      this.backgroundButton.Enabled = ready != 0 && active == 0 && (available != 0 && this.heroAlive);
      // The lock icon is attached exactly when the ability is not available.
      if (available != 0)
        this.removeChild(this.lockIcon);
      else
        this.addChild(this.lockIcon);
      // Recording the current cooldown here lets UpdateCooldownText tell a countdown that has just
      // ended from one that was already zero.
      this.lastCooldownRemaining = abilityDef.CooldownRemaining;
      this.UpdateCooldownText();
    }

    public virtual void UpdateCooldownText()
    {
      int cooldownRemaining = this.abilityDef.CooldownRemaining;
      if (cooldownRemaining > 0)
      {
        this.addChild(this.cooldownText);
        // hours stays 0, so the text is minutes and seconds with minutes uncapped: 45 shows as 45,
        // 125 as 02:05 and 3725 as 62:05.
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
        // Centres the text in the 30-wide icon slot; a text width of 20 gives X = 5.
        this.cooldownText.X = (float) ((30.0 - this.cooldownText.TextWidth) / 2.0);
      }
      else
      {
        this.removeChild(this.cooldownText);
        // The slot re-inits once when the countdown has just reached zero. Init resets
        // lastCooldownRemaining to 0, so the nested refresh it triggers does not call Init again.
        if (this.lastCooldownRemaining > 0)
          this.Init(this.abilityDef, this.gameController.UserData.AbilityHandler.GetActiveHeroForAbility(this.abilityDef.ID));
      }
      this.backgroundButton.Enabled = this.abilityDef.Ready && !this.abilityDef.Active && (this.abilityDef.Available && this.heroAlive);
      this.lastCooldownRemaining = cooldownRemaining;
    }

    public void Update(float timeElapsed)
    {
      // Time accumulates until it passes one second, then resets to zero and drops the excess.
      // With frames of 0.4 the refresh happens on the third frame, at 1.2.
      this.cooldownTick += timeElapsed;
      if (this.cooldownTick <= 1.0)
        return;
      this.cooldownTick = 0.0f;
      this.UpdateCooldownText();
    }
  }
}
