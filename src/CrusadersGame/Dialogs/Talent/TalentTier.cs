/*
 * Draws one tier row: a background strip, the tier number, a rotated required-area label and a
 * TalentDisplay card for each talent. Init can be called again with a new list; cards are created
 * only while the pool is too short and are reused afterwards. The cards are laid out left to right
 * from x = 48. An empty list shows a coming-soon message and dims the labels instead.
 */
using System;
using System.Collections.Generic;

using Engine.Core;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;

namespace CrusadersGame.Dialogs.Talent
{
    public class TalentTier : Drawable
    {
        protected Drawable bg = new Drawable("UIPhone_HeroBench_HeroBackground");
        protected Drawable comingSoonText = new Drawable();
        protected Drawable tierNumText = new Drawable();
        protected Drawable areaReqText = new Drawable();
        /// <summary>
        /// This pool only grows; cards beyond the current talent count are kept for later Init
        /// calls.
        /// </summary>
        private List<TalentDisplay> talentDisplays = new List<TalentDisplay>();
        protected List<TalentDef> talents;

        private CrusadersGameController controller;

        public TalentTier(CrusadersGameController controller)
        {
            this.controller = controller;

            bg.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
            bg.Width = 280;
            bg.Height = 90;

            addChild(bg);
            addChild(tierNumText);
            addChild(areaReqText);

            tierNumText.X = 14;
            tierNumText.Y = 2;
            tierNumText.Alpha = 0.6f;

            areaReqText.X = 43;
            areaReqText.Y = 47;
            areaReqText.TextAreaWidth = 40;
            areaReqText.TextAreaHeight = 50;
            // Rotated 270 degrees, so the area label reads vertically down the left of the row.
            areaReqText.Rotation = 270;
            areaReqText.Alpha = 0.3f;
        }

        public void Init(int tierNum, List<TalentDef> talents)
        {
            this.talents = talents;

            tierNumText.SetText(tierNum + "", "Grobold36", "left");

            // Alphas are set in both branches so a row that changes between empty and filled on
            // re-init gets the right dimming.
            if(talents.Count > 0)
            {
                areaReqText.SetText("Area\n" + TalentDef.GetRequiredAreaForTier(tierNum), "Grobold14", "center", 0.75f);
                removeChild(comingSoonText);
                tierNumText.Alpha = 0.6f;
                areaReqText.Alpha = 0.3f;
            }
            else
            {
                areaReqText.SetText("Area\n???", "Grobold14", "center", 0.75f);
                addChild(comingSoonText);
                comingSoonText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_coming_soon") + "!", "Grobold20", "left");
                comingSoonText.X = (bg.Width - comingSoonText.TextWidth) / 2;
                comingSoonText.Y = (bg.Height - comingSoonText.TextHeight) / 2;
                tierNumText.Alpha = 0.4f;
                areaReqText.Alpha = 0.15f;
            }

            // With bg width 280 the numerator is -2, so the cards sit nearly edge to edge, each
            // starting after the previous card's width.
            float padding = (bg.Width - 48 - 234) / 4;
            float currX = 48;
            // Mobile layouts shift the cards down 12 pixels.
            float currY = -4 + (UISettings.MobileStyleTalentButtons ? 12 : 0);

            for (int i = 0; i < talents.Count; i++ )
            {
                var talent = talents[i];
                // Grows the pool just enough to have a card at index i.
                while(talentDisplays.Count < i + 1)
                {
                    talentDisplays.Add(new TalentDisplay(controller));
                }
                addChild(talentDisplays[i]);
                talentDisplays[i].Init(talent);
                addChild(talentDisplays[i]);
                talentDisplays[i].X = currX;
                talentDisplays[i].Y = currY;
                currX += talentDisplays[i].Width + padding;
            }
        }
    }
}
