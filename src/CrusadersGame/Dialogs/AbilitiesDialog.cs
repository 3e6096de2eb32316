/*
 * Shows every ability the user owns as a two-column grid of large ability items inside a titled
 * panel. Init wires campaign events once and rebuilds the grid, reusing item objects from earlier
 * calls. Show attaches the dialog, lays it out and registers it with the dialog manager so that
 * Update reaches every item. Hero and ability change events re-initialize matching items in place.
 * Clicking an item activates its ability, then either rebuilds the grid for Magnify or closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using CrusadersGame.User;
using Engine.Display;
using Engine.Dialogs;

namespace CrusadersGame.Dialogs
{
    internal class AbilitiesDialog : Dialog
    {
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton");
        private Drawable title = new Drawable("UIPhone_AbilitiesTitle");
        private CrusadersGameController controller;
        private List<AbilityBarItemLarge> abilityItems = new List<AbilityBarItemLarge>();
        /// <summary>
        /// Guards the event subscriptions so that repeated Init calls do not add the handlers
        /// twice.
        /// </summary>
        private bool eventAdded;

        public AbilitiesDialog(Drawable parentClip)
            : base(parentClip)
        {
            addChild(background);
            addChild(closeButton);
            addChild(title);

            background.NineRect = new UnityEngine.Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = 875;
            background.Height = 610;

            closeButton.OnClick += OnCloseButtonClicked;
            closeButton.MinimumClickRegionSize = 80;
        }

        private void OnCloseButtonClicked()
        {
            Hide();
        }

        public void Init(CrusadersGameController controller)
        {
            this.controller = controller;

            if (!eventAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.AbilityChanged += AbilityChangedEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroChanged += HeroChangedEvent;
            }
            eventAdded = true;

            var userData = UserData.Instance;
            var abilities  = userData.AbilityHandler.Abilities.ToList();


            // All items are detached first, and only the first abilities.Count are re-added.
            // Pooled items left from an earlier, longer list stay in abilityItems but off screen.
            foreach (var item in abilityItems)
            {
                removeChild(item);
            }

            for (int i = 0; i < abilities.Count; i++)
            {
                // A new item is created only when the pool is shorter than the ability list.
                if (abilityItems.Count < i + 1)
                {
                    abilityItems.Add(new AbilityBarItemLarge(controller, true));
                }

                AbilityBarItemLarge abItem = abilityItems[i];
                addChild(abItem);
                
                abItem.Init(abilities[i], userData.AbilityHandler.GetActiveHeroForAbility(abilities[i].ID));
                abItem.OnAbility = AbilityClicked;
            }
        }

        public void Show()
        {
            parentClip.addChild(this);
            ShowDialog();
            Layout();
            DialogManager.Instance.AddDialogToUpdate(this);
        }

        private void HeroChangedEvent(ActiveCampaignData e, Hero hero)
        {
            // Only seated heroes refresh items. Each item whose ability lists this hero's ID is
            // re-initialized with that hero.
            if (hero.InSeat)
            {
                foreach (var item in abilityItems)
                {
                    if (item.AbilityDef.HeroIDs.Contains(hero.Def.ID))
                    {
                        item.Init(item.AbilityDef, hero);
                    }
                }
            }
        }

        private void AbilityChangedEvent(ActiveCampaignData activeCampaign, AbilityDef abilityDef)
        {
            foreach (var item in abilityItems)
            {
                if (item.AbilityDef.ID == abilityDef.ID)
                {
                    // Looks up the ability's current active hero rather than reusing the hero the
                    // item already held.
                    item.Init(item.AbilityDef, activeCampaign.UserData.AbilityHandler.GetActiveHeroForAbility(abilityDef.ID));
                }
            }
        }

        public void AbilityClicked(AbilityBarItem item, AbilityDef abilityDef)
        {
            controller.ActiveCampaignData.UserData.AbilityHandler.ActivateAbility(abilityDef, controller, item.ScreenBounds.center);
            // Magnify keeps the dialog open and rebuilds the items; every other ability closes the
            // dialog after activation.
            if(abilityDef.Name.Equals("Magnify"))
            {
                Init(controller);
            }else{
                 OnCloseButtonClicked();
            }
        }

        public void Layout ()
        {
            title.X = background.X + ((background.Width - title.Width) / 2);
            title.Y = background.Y + 10;

            closeButton.X = background.X + background.Width - closeButton.Width - 15;
            closeButton.Y = background.Y + 12;

            for (int i = 0; i < abilityItems.Count; i++)
            {
                // Even indexes go in the left column, and odd ones sit one item width plus 5 to
                // the right. For example, index 3 lands in the right column of the second row.
                abilityItems[i].X = background.X + 20 + ((abilityItems[i].Width + 5) * (i % 2));
                // Rows step by item height minus 5, so consecutive rows overlap by 5 units.
                abilityItems[i].Y = background.Y + 75 + ((abilityItems[i].Height - 5) * (i / 2));
            }
        }

        public override void Update(float timeElapsed)
        {
            foreach (var item in abilityItems)
            {
                item.Update(timeElapsed);
            }
        }
    }
}
