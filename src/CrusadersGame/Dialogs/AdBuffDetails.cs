/*
 * Shows the buffs that can be earned by watching a rewarded ad: a title, a description and one
 * large item per ad buff definition. Init reuses items from earlier calls and creates new ones
 * only when more are needed. It lays the items out in a row and wires each item's get button to
 * BuffButtonClicked. A click first checks that an ad is available, then starts the video with a
 * completion action that grants the chosen buff and records the watch. The caller's callback runs
 * straight after that request, not when the video ends. Update refreshes every item's cooldown
 * about once a second, but only when the owner calls it.
 */
using System;
using System.Collections.Generic;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.User;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
    class AdBuffDetails : Drawable
    {
        Drawable background = new Drawable("UIPhone_Buff_BuffContainerBox");

        Drawable title = new Drawable();
        Drawable desc = new Drawable();

        /// <summary>
        /// Kept across Init calls and grows to the largest number of ad buffs seen, so existing
        /// item boxes are reused.
        /// </summary>
        List<BuffsItemBoxLargeAd> adBuffs = new List<BuffsItemBoxLargeAd>();

        float boxWidth = 200;
        float boxHeight = 200;

        BuffDef adBuff;

        Action AdButtonPressedCallback;

        public AdBuffDetails()
        {
            addChild(background);
            addChild(title);
            addChild(desc);

            background.NineRect = new Rect(0.45f, 0.45f, 0.46f, 0.46f);
            background.gotoAndStop(1);

            title.Tint = Color.yellow;
            title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Grobold36");

            desc.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_multi_buff_desc"), "Grobold20", "center");
        }

        private void BuffButtonClicked(BuffDef buff)
        {
            // With no ad available, a message is shown and neither the video nor the callback
            // runs.
            if (!IncentivizedAdsManager.Instance.AdAvailable)
            {
                GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_ad_unavailable"), "Aww", "Shucks");
                return;
            }

            // The lambda captures the clicked buff, so the completion grants that specific buff.
            IncentivizedAdsManager.Instance.WatchAvailableVideo(() => VideoComplete(buff), "Opt in Ad Buff: " + (buff.Name));

            if (AdButtonPressedCallback != null)
            {
                AdButtonPressedCallback();
            }
        }

        private void VideoComplete(BuffDef buff)
        {
            UserData.Instance.BuffHandler.CreateAdvertisementBuff(buff);
            UserData.Instance.AdWatched();
        }

        public void Init(BuffDef adBuff, float width, float height, Action AdButtonPressedCallback)
        {
            this.AdButtonPressedCallback = AdButtonPressedCallback;
            this.adBuff = adBuff;

            boxWidth = width;
            boxHeight = height;

            UserData userData = UserData.Instance;
            CrusadersGameController controller = userData.GameRef.GetGameScreen().gameController;
            List<BuffDef> buffs = userData.BuffHandler.GetAdvertismentBuffDefs();

            // The 150-pixel top margin leaves room for the title at Y 10 and the description at Y
            // 70.
            int marginX = 20;
            int marginY = 150;
            int spacing = 20;

            for (int i = 0; i < buffs.Count; i++)
            {
                BuffsItemBoxLargeAd buffItem = null;

                if (i < adBuffs.Count)
                {
                    buffItem = adBuffs[i];
                }
                else
                {
                    buffItem = new BuffsItemBoxLargeAd();
                    adBuffs.Add(buffItem);
                }

                buffItem.Init(buffs[i], controller, userData);
                // Items are spaced by their own width plus 20. For example, 180-wide items sit at
                // X 20, 220 and 420.
                buffItem.X = marginX + i * (buffItem.Width + spacing);
                buffItem.Y = marginY;
                // The handler is assigned rather than added, so repeated Init calls do not stack
                // click handlers.
                buffItem.OnGetButtonPressed = BuffButtonClicked;
                addChild(buffItem);
            }

            Layout();
        }

        public void UpdateCooldown()
        {
            for (int i = 0; i < adBuffs.Count; i++)
            {
                adBuffs[i].UpdateCooldown();
            }
        }

        float countdownUpdate = 0;
        public void Update(float timeElapsed)
        {
            // Cooldowns refresh after more than 1 second has accumulated. Any excess is dropped
            // when the counter resets to 0.
            countdownUpdate += timeElapsed;

            if (countdownUpdate > 1)
            {
                UpdateCooldown();

                countdownUpdate = 0;
            }
        }

        public void Layout()
        {
            background.Width = boxWidth;
            background.Height = boxHeight;

            title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
            title.Y = 10;

            
            // The description is centred using its wrap width, not its measured text width.
            desc.X = (boxWidth - desc.TextAreaWidth) / 2;
            desc.Y = title.Y + 60;
        }
    }
}
