/*
 * Sizes itself to the details panel each time Init runs, so Init must come before Show for the
 * background and close button to fit. Start in the panel calls StartObjectiveClicked on the stored
 * parent dialog, and hiding re-enables that dialog's scroller. With no parent, both do nothing.
 */
using CrusadersGame.Defs;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// The mobile popout for one objective: the objective's details panel with a close button.
    /// Start goes to the campaign select dialog that opened it.
    /// </summary>
    public class CampaignMobileObjectivesDialog : Dialog
    {
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        private CampaignObjectiveDetailsPanel detailsPanel = new CampaignObjectiveDetailsPanel();
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
        private CampaignSelectDialog parentDialog;

        public CampaignMobileObjectivesDialog(Drawable parentClip) : base(parentClip)
        {
            name = "CampaignMobileObjectivesDialog";
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);

            detailsPanel.X = 20;
            detailsPanel.Y = 50;
            detailsPanel.OnStart = StartClicked;
            addChild(detailsPanel);

            closeButton.OnClick = ClickedClose;
            addChild(closeButton);
        }

        public void Init(ObjectiveDef def, bool fromTopBar, CampaignSelectDialog parentDialog, int startX, int startY, bool showObjectiveAlreadyActiveWarning)
        {
            this.parentDialog = parentDialog;
            // From the top bar the objective is the one being played, so there is nothing to
            // start.
            detailsPanel.Init(def, fromTopBar, true, fromTopBar || parentDialog == null, showObjectiveAlreadyActiveWarning);

            // The width is the panel width plus 20 on each side; the height runs from the panel
            // top at 50 to 20 below the panel's bottom.
            DialogWidth = CampaignObjectiveDetailsPanel.PanelWidth + 40;
            DialogHeight = (int)(detailsPanel.Y + detailsPanel.Height + 20);
            background.Width = DialogWidth;
            background.Height = DialogHeight;
            // The close button is placed after sizing because it hangs from the right edge of the
            // new width.
            closeButton.X = DialogWidth - closeButton.Width - 10;
            closeButton.Y = 10;
        }

        public void Show(CampaignSelectDialog parentDialog, int startX, int startY)
        {
            // Replaces the parent set by Init, so the latest caller receives the start and
            // scroller calls.
            this.parentDialog = parentDialog;
            ShowDialog();
        }

        private void StartClicked()
        {
            if (parentDialog != null)
            {
                parentDialog.StartObjectiveClicked();
            }
        }

        private void ClickedClose()
        {
            Hide();
        }

        /// <summary>
        /// Hide is overridden so the close button and any other caller of Hide also turn the
        /// parent's scroller back on.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            if (parentDialog != null)
            {
                parentDialog.scrollerEnabled = true;
            }
            base.Hide(instant);
        }
    }
}
