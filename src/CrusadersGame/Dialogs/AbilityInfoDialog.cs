/*
 * Shows one ability's name and a large ability-bar item inside a titled panel. Init must run
 * before Show, because Layout and Update both use the ability item that the first Init creates.
 * Later Init calls reuse that item and the stored controller, and only refresh the text and the
 * item's contents. Show attaches the dialog to the parent clip, places the pieces relative to the
 * background, and registers with the dialog manager so that Update keeps ticking the item.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using CrusadersGame.User;
using Engine.Display;
using Engine.Dialogs;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
    class AbilityInfoDialog : Dialog
    {
        Drawable background = new Drawable("UIPhone_TitledBackground");
        Drawable title = new Drawable();
        Drawable titleShadow = new Drawable();
        DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

        /// <summary>
        /// Null until the first Init call creates it.
        /// </summary>
        AbilityBarItemLarge abilityItem;

        CrusadersGameController gameController;

        public AbilityInfoDialog(Drawable parentClip) : base(parentClip)
        {
            addChild(background);
            addChild(titleShadow);
            addChild(title);
            addChild(closeButton);

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = 505;
            background.Height = 225;

            closeButton.MinimumClickRegionSize = 80;
            closeButton.OnClick += OnCloseButtonClicked;

            titleShadow.SetTint(Color.black);
            title.SetTint(new Color(1, 0.917f, 0));

            ClickBackgroundToClose = true;
        }

        void OnCloseButtonClicked()
        {
            Hide();
        }

        public void Show()
        {
            parentClip.addChild(this);

            ShowDialog();

            Layout();

            DialogManager.Instance.AddDialogToUpdate(this);
        }

        public void Init(CrusadersGameController gameController, AbilityDef abilityDef)
        {
            // The controller and the item are set up only once, so a different controller passed
            // to a later Init is ignored.
            if (this.gameController == null)
            {
                this.gameController = gameController;

                abilityItem = new AbilityBarItemLarge(gameController, false);
            }

            titleShadow.SetText(abilityDef.Name, "Grobold26");
            title.SetText(abilityDef.Name, "Grobold26");

            abilityItem.Init(abilityDef, gameController.UserData.AbilityHandler.GetActiveHeroForAbility(abilityDef.ID));

            // Each Init detaches the reused item and then attaches it again, so it ends up as the
            // last child however many times Init runs.
            removeChild(abilityItem);
            addChild(abilityItem);
        }

        void Layout()
        {
            closeButton.X = background.X + background.Width - closeButton.Width - 15;
            closeButton.Y = background.Y + 12;

            // The title is centred across the background. For example, a 505-wide background and a
            // title text 205 wide give a title X of background.X + 150.
            title.X = background.X + (background.Width - title.TextWidth) / 2;
            title.Y = background.Y + 20;

            // The shadow sits 2 pixels right of and below the title. It is added before the title
            // in the constructor.
            titleShadow.X = title.X + 2;
            titleShadow.Y = title.Y + 2;

            abilityItem.X = 25;
            abilityItem.Y = 80;
        }

        public override void Update(float timeElapsed)
        {
            abilityItem.Update(timeElapsed);
        }
    }
}
