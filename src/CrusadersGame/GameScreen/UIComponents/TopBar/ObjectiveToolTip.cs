/*
 * Drops down a box with one objective's details. Show attaches the box to the dialog manager's UI
 * layer and slides its contents down into a masked area. Hide slides them back up and detaches the
 * box when its tween ends. A transparent full-screen blocker behind the contents calls Hide on
 * click, and on PC also when the pointer enters it. The showing flag is cleared only in
 * HideFinish, so Show does nothing until a hide has fully finished.
 */
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using CrusadersGame.Dialogs.CampaignSelect;
using System;
using CrusadersGame.Defs;
using Engine.Core;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
    public class ObjectiveToolTip : Drawable
    {
        public Action OnSeeAll;

        CrusadersGameController controller;

        Drawable toolTipArrow = new Drawable("LargeToolTipArrow");
        Drawable background = new Drawable("UI_GeneralBox");
        Drawable mouseBlocker = new Drawable();
        CampaignObjectiveDetailsPanel detailsPanel = new CampaignObjectiveDetailsPanel();
        DrawableButton seeAllButton = new DrawableButton("UI_GenericGreenButton");
        Drawable resetText = new Drawable();

        /// <summary>
        /// contents is masked on layer 3, and dropdownMask is a 400x500 mask box on that layer at
        /// the tooltip's origin, so the parts of contents outside that box are not seen.
        /// </summary>
        Drawable dropdownMask = new Drawable();
        Drawable contents = new Drawable();

        public ObjectiveToolTip(CrusadersGameController controller)
        {
            this.controller = controller;

            if(UISettings.MobileStyleObjectiveDisplay)
            {
                background.LoadFromGraphicName("UIPhone_GeneralBackground");
                toolTipArrow.Visible = false;
            }

            background.NineRect = new UnityEngine.Rect(0.4f, 0.4f, 0.6f, 0.6f);

            addChild(mouseBlocker);

            contents.Masked = true;
            contents.MaskLayer = 3;

            contents.addChild(background);
            contents.addChild(toolTipArrow);

            background.Width = 390;
            
            dropdownMask.GetSprite().SetAsMask(3);
            dropdownMask.GetSprite().SetAsBox(400, 500);

            // 195 is half of the 390-wide background, so the arrow sits at the box's horizontal
            // centre.
            toolTipArrow.X = 195;
            toolTipArrow.Y = 10;

            contents.addChild(detailsPanel);
            detailsPanel.X = 10;
            detailsPanel.Y = 10;

            // The button and resetText share Y 375; Show makes exactly one of them visible.
            contents.addChild(seeAllButton);
            seeAllButton.OnClick = SeeAllClicked;
            seeAllButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_details_tooltip_see_all_objectives_button"), "Grobold14", "left", 1);
            seeAllButton.Y = 375;
            seeAllButton.X = (390 - seeAllButton.Width) / 2;

            resetText.TextAreaWidth = 360;
            resetText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("objective_tooltip_reset_help"), "Grobold14", "center");
            resetText.Y = 375;
            resetText.X = (390 - resetText.TextAreaWidth) / 2;
            contents.addChild(resetText);

            //so we can hide on pc once we leave the tool tip hover area
            if (!UISettings.MobileStyleObjectiveDisplay)
            {
                mouseBlocker.Events.MouseEnter += Hide;
            }

            mouseBlocker.Events.MouseClick += Hide;

            addChild(dropdownMask);
            addChild(contents);

        }

        void SeeAllClicked()
        {
            if (OnSeeAll != null)
            {
                OnSeeAll();
            }
        }

        bool showing = false;
        /// <summary>
        /// The box height starts at 415 on PC and 420 on mobile, and NoAbandon adds 15 (430 or 435)
        /// to fit the reset text shown in place of the button.
        /// </summary>
        public void Show(int x, int y, ObjectiveDef objectiveDef)
        {
            if(showing == true)
            {
                return;
            }

            int boxHeight = 415;
            if(UISettings.MobileStyleObjectiveDisplay)
            {
                boxHeight = 420;
            }

            if (controller.ActiveCampaignData.CurrentRules.NoAbandon)
            {
                boxHeight += 15;
            }

            background.Height = boxHeight;

            resetText.Visible = controller.ActiveCampaignData.CurrentRules.NoAbandon;
            seeAllButton.Visible = !controller.ActiveCampaignData.CurrentRules.NoAbandon;

            showing = true;
            // Subtracting the arrow's offset puts the arrow at x: x = 600 gives X = 405.
            X = x - toolTipArrow.X;
            Y = y;
            Drawable uiLayer = DialogManager.Instance.GetUILayer();
            uiLayer.addChild(this);
            mouseBlocker.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
            mouseBlocker.Alpha = 0;

            // Negating the tooltip's global position makes the blocker start at the screen's
            // top-left. On PC it starts 100 pixels lower, leaving the strip above uncovered so the
            // pointer can stay there without entering the blocker and calling Hide.
            VectorD p = LocalToGlobal(new VectorD(0, 0));
            mouseBlocker.X = -(float)p.x;

            mouseBlocker.Y = -(float)p.y + (UISettings.MobileStyleObjectiveDisplay ? 0 : 100);

            detailsPanel.Init(objectiveDef, false, false, true);
            detailsPanel.HideMaskedElements();
            // At Y -440 the contents, at most 435 tall, lie fully outside the mask box, so the
            // tween to 0 reveals them.
            contents.Y = -440;
            slideInTween.Init(fy => contents.Y = fy, SimpleTween.QuadEaseOut, -440, 0, 0.3f);
            slideInTween.OnFinish = SlideInFinished;
        }

        void SlideInFinished()
        {
            detailsPanel.ShowMaskedElements();
        }
        /// <summary>
        /// Show and Hide share this one tween, and OnFinish is replaced rather than added to. A
        /// Hide during the slide-in therefore starts from the current Y and ends in HideFinish.
        /// </summary>
        SimpleTween slideInTween = new Engine.Utilities.SimpleTween();

        /// <summary>
        /// The Drawable parameter lets this method serve as the blocker's mouse event handler.
        /// </summary>
        public void Hide(Drawable d = null)
        {
            slideInTween.Init(y => contents.Y = y, SimpleTween.QuadEaseOut, contents.Y, -440, 0.3f);
            slideInTween.OnFinish = HideFinish;
            detailsPanel.HideMaskedElements();
        }

        void HideFinish()
        {
            showing = false;
            Drawable uiLayer = DialogManager.Instance.GetUILayer();
            uiLayer.removeChild(this);
        }
    }
}
