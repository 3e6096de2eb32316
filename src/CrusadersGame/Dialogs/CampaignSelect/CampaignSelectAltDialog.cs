using Engine.Display;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// The campaign select as the mobile layout opens it (UISettings.MobileStyleCampaignSelect).
    /// </summary>
    public class CampaignSelectAltDialog : CampaignSelectDialog
    {
        public CampaignSelectAltDialog(Drawable parentClip) : base(parentClip)
        {
        }
    }
}
