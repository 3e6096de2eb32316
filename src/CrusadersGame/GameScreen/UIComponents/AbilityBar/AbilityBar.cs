/*
 * Builds a horizontal strip of ability buttons from the user's ability list and keeps them in step
 * with campaign events. Init lays out one pooled AbilityBarItem per ability and routes each item's
 * click to AbilityClicked, which asks the ability handler to activate that ability. The
 * AbilityChanged and HeroChanged handlers re-run an item's Init with the current or changed hero.
 * Update passes frame time to every item so their cooldown text can tick.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;
using System;

namespace CrusadersGame.GameScreen.UIComponents.AbilityBar
{
  public class AbilityBar : global::Engine.Display.Drawable
  {
    private UIController uiController;
    private bool eventAdded;
    private global::Engine.Display.Drawable background = new global::Engine.Display.Drawable("AbilityBarBackground");
    private List<AbilityBarItem> abilityItems = new List<AbilityBarItem>();

    public AbilityBar(UIController uiController)
    {
      this.uiController = uiController;
      this.addChild(this.background);
      this.background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
      this.background.Width = 380f;
    }

    public void Init(ActiveCampaignData acd)
    {
      // Handlers are attached on the first Init only, so repeated Init calls don't stack duplicate
      // subscriptions. A later call with a different campaign object is not subscribed.
      if (!this.eventAdded)
      {
        acd.EventDispatcher.AbilityChanged += new ActiveCampaignEventDispatcher.EventHandler<AbilityDef>(this.AbilityChangedEvent);
        acd.EventDispatcher.HeroChanged += new ActiveCampaignEventDispatcher.EventHandler<Hero>(this.HeroChangedEvent);
      }
      this.eventAdded = true;
      IEnumerable<AbilityDef> abilities = UserData.Instance.AbilityHandler.Abilities;
      // Every pooled item is detached first. The loop below re-adds only as many items as there
      // are abilities, so surplus items stay in the list but off screen.
      foreach (AbilityBarItem abilityItem in this.abilityItems)
      {
        if (abilityItem.Parent != null)
          abilityItem.Parent.removeChild(abilityItem);
      }
      int itemIndex = 0;
      // Items sit 40 units apart starting from x = 35, so the first three land at 35, 75 and 115.
      int itemX = 35;
      int itemSpacing = 40;
      foreach (AbilityDef abilityDef in abilities)
      {
        // The pool grows only when the index passes its end, so items are reused across Init
        // calls.
        if (this.abilityItems.Count - 1 < itemIndex)
          this.abilityItems.Add(new AbilityBarItem(this.uiController.GameController));
        AbilityBarItem abilityBarItem = this.abilityItems[itemIndex];
        abilityBarItem.Init(abilityDef, acd.UserData.AbilityHandler.GetActiveHeroForAbility(abilityDef.ID));
        abilityBarItem.X = (float) itemX;
        itemX += itemSpacing;
        ++itemIndex;
        abilityBarItem.OnAbility = new Action<AbilityBarItem, AbilityDef>(this.AbilityClicked);
        this.addChild(abilityBarItem);
      }
    }

    private void HeroChangedEvent(ActiveCampaignData e, Hero hero)
    {
      if (!hero.InSeat)
        return;
      foreach (AbilityBarItem abilityItem in this.abilityItems)
      {
        // An item takes this hero as its new source only if its ability lists the hero and the
        // hero allows abilities.
        if (Enumerable.Contains<int>(abilityItem.AbilityDef.HeroIDs, hero.Def.ID) && hero.ShouldAllowAbilities)
          abilityItem.Init(abilityItem.AbilityDef, hero);
      }
    }

    private void AbilityChangedEvent(ActiveCampaignData activeCampaign, AbilityDef abilityDef)
    {
      foreach (AbilityBarItem abilityItem in this.abilityItems)
      {
        if (abilityItem.AbilityDef.ID == abilityDef.ID)
          abilityItem.Init(abilityItem.AbilityDef, activeCampaign.UserData.AbilityHandler.GetActiveHeroForAbility(abilityDef.ID));
      }
    }

    public void AbilityClicked(AbilityBarItem item, AbilityDef abilityDef)
    {
      this.uiController.GameController.ActiveCampaignData.UserData.AbilityHandler.ActivateAbility(abilityDef, this.uiController.GameController, new Vector2?(item.ScreenBounds.center));
    }

    public void Update(float timeElapsed)
    {
      foreach (AbilityBarItem abilityItem in this.abilityItems)
        abilityItem.Update(timeElapsed);
    }
  }
}
