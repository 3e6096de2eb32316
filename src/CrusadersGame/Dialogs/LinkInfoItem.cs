/*
 * Draws one row of the linked-accounts list: the account name and network, plus optional tags
 * marking the main account and the account being played here. Rows are pooled, so Init removes
 * both tags before deciding which to attach. Layout then sizes the background and places the tags
 * on a second line.
 */
namespace CrusadersGame.Dialogs
{
    using CrusadersGame.Defs;
    using Engine.Display;
    using Engine.Utilities;
    using System.Collections.Generic;
    using UnityEngine;
    using Convert = System.Convert;
    using Engine.Core;

    internal class LinkInfoItem : Drawable
    {
        private Drawable background = new Drawable("UIPhone_Event_LightBox");
        private Drawable infoText = new Drawable();
        private Drawable mainAccountText = new Drawable();
        private Drawable playingOnText = new Drawable();

        private bool mainTextVisible = false;

        public LinkInfoItem()
        {
            this.addChild(this.background);
            this.addChild(this.infoText);

            this.background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);

            // Both tag texts are built once here, and Init attaches them as children only when
            // they apply.
            this.mainAccountText.SetText("(" + CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_main_account_text") + ")", "Verdana12", "left", 1);
            this.playingOnText.SetText("(" + CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_playing_here_text") + ")", "Verdana12", "left", 1);
        }

        public void Init(Dictionary<string, object> linkAccountInfo,
                         float width,
                         int? hostUserId = null)
        {
            // With no host id given, the current GameSettings.UserID decides which row is tagged
            // as the main account.
            if (!hostUserId.HasValue)
                hostUserId = GameSettings.UserID;

            this.background.Width = width;

            // Removing both tags first clears whatever an earlier Init on this pooled row
            // attached.
            this.removeChild(this.mainAccountText);
            this.removeChild(this.playingOnText);
            this.mainTextVisible = false;

            // The keys "name", "network" and "internal_user_id" must be present; a missing key
            // throws KeyNotFoundException.
            this.infoText.SetText(linkAccountInfo["name"].ToString() + " on " + linkAccountInfo["network"].ToString(), "Grobold16", "left", 1);
            // The two checks are independent, so one row can carry both tags.
            if (Convert.ToInt32(linkAccountInfo["internal_user_id"]) == hostUserId.Value)
            {
                this.addChild(this.mainAccountText);
                this.mainTextVisible = true;
            }
            if (Convert.ToInt32(linkAccountInfo["internal_user_id"]) == GameSettings.UnlinkedUserID)
            {
                this.addChild(this.playingOnText);
            }

            this.Layout();
        }

        public void Layout()
        {
            int padding = 5;
            // The height always reserves the tag line, even when no tag is shown; for example,
            // text 20 high and a tag 14 high give 20 + 14 + 10 = 44.
            this.background.Height = this.infoText.TextHeight + this.mainAccountText.TextHeight + padding * 2;
            this.infoText.X = padding;
            this.infoText.Y = padding;
            this.mainAccountText.X = padding;
            this.mainAccountText.Y = this.infoText.Y + this.infoText.TextHeight;

            // When the main tag is shown, the playing tag sits 20 pixels after it on the same
            // line; otherwise the playing tag takes the left padding position.
            this.playingOnText.X = this.mainTextVisible ? this.mainAccountText.X + this.mainAccountText.TextWidth + 20f : padding;
            this.playingOnText.Y = this.mainAccountText.Y;
        }
    }
}
