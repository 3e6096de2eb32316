/*
 * Builds one talent tree panel: a titled, masked icon header above four stacked TalentTier rows.
 * Init takes the tree number from the first talent and sets the header from it. It then sorts the
 * talents into per-tier buckets by their Tier value and hands each bucket to a TalentTier, reusing
 * tier objects across calls. Rows are stacked downward from y = 80, each overlapping the previous
 * one by two pixels.
 */
using System;
using System.Collections.Generic;

using Engine.Core;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.Talent
{
    public class TalentTree : Drawable
    {
        private CrusadersGameController controller;

         private const int IconMaskLayer = 5;
        
        protected Drawable bg = new Drawable("UIPhone_Talents_BackgroundBox");

        protected Drawable maskCircle = new Drawable("UIPhone_Buff_IconContainer");
        protected UniformScaledGraphic icon = new UniformScaledGraphic(59, 59);
        protected Drawable title = new Drawable();
        protected Drawable tierText = new Drawable();
        protected Drawable talentsText = new Drawable();
        
        private int treeNum;

        protected List<TalentDef> talents;
        /// <summary>
        /// The constructor creates four buckets; a talent with Tier n goes into the bucket at index
        /// n - 1.
        /// </summary>
        protected List<List<TalentDef>> tieredTalents = new List<List<TalentDef>>();

        protected List<TalentTier> talentTiers = new List<TalentTier>();

        /// <summary>
        /// A tree number from 1 to 3 indexes both lists at treeNum - 1.
        /// </summary>
        static List<string> treeNames = new List<string>(){"talent_dialog_active_tree_title", "talent_dialog_passive_tree_title", "talent_dialog_utility_tree_title"};
        static List<int> treeGraphics = new List<int>(){ 2545, 2546, 2547 };

        public TalentTree(CrusadersGameController controller)
        {
            this.controller = controller;

            addChild(bg);
            addChild(maskCircle);
            addChild(icon);
            addChild(title);
            addChild(tierText);
            addChild(talentsText);

            bg.NineRect = new Rect(0.6f, 0.75f, 0.75f, 0.8f);
            bg.Width = 308;
            bg.Height = 446;

            title.X = 65;
            title.Y = 17;
            title.SetText("Title", "Grobold20", "left");
            tierText.SetText("Tier", "Verdana12", "left");
            talentsText.SetText("Talents", "Verdana12", "left");

            tierText.X = 27;
            tierText.Y = 62;

            talentsText.X = (bg.Width - talentsText.Width) / 2;
            talentsText.Y = tierText.Y;

            maskCircle.SetGameObjectName("MASK");
            maskCircle.GetSprite().SetAsMask(IconMaskLayer);
            maskCircle.X = 6;
            maskCircle.Y = 6;
            // Scales the mask to 48 by 48 pixels whatever the size of its source graphic.
            maskCircle.ScaleX = (48) / maskCircle.Width;
            maskCircle.ScaleY = (48) / maskCircle.Height;

            for (int i = 0; i < 4; ++i)
            {
                tieredTalents.Add(new List<TalentDef>());
            }
        }

        public void Init(List<TalentDef> talents)
        {
            // For an empty list treeNum keeps its previous value, 0 on first use, and SetName then
            // changes nothing.
            if(talents.Count > 0)
            {
                treeNum = talents[0].Tree;
            }

            SetName();

            // Clears the buckets so a repeated Init does not accumulate talents.
            foreach(List<TalentDef> tier in tieredTalents)
            {
                tier.Clear();
            }

            // Sorts the caller's list in place, using TalentDef's own ordering.
            talents.Sort();

            foreach (TalentDef tal in talents)
            {
                // Talents whose Tier is above the bucket count are dropped; a Tier of 5 is
                // skipped.
                if(tal.Tier <= tieredTalents.Count)
                {
                    tieredTalents[tal.Tier - 1].Add(tal);
                }
            }

            float currX = 13;
            float currY = 80;

            for (int i = 0; i < tieredTalents.Count; i++)
            {
                List<TalentDef> tier = tieredTalents[i];
                tier.Sort();
                while(talentTiers.Count < i + 1)
                {
                    talentTiers.Add(new TalentTier(controller));
                }
                addChild(talentTiers[i]);
                // Every bucket gets a row, empty ones included, so all four tiers always show and
                // an empty one displays its coming-soon message.
                talentTiers[i].Init(i + 1, tier);
                talentTiers[i].X = currX;
                talentTiers[i].Y = currY;
                // Each row starts 2 pixels above the bottom of the previous one.
                currY += talentTiers[i].Height - 2; // -2 so there's no gap
            }
        }

        private void SetName()
        {
            // The title and icon change only when a tree number has been set.
            if(treeNum > 0)
            {
                title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey(treeNames[treeNum - 1]), "Grobold20", "left");
                icon.SetGraphicByID(treeGraphics[treeNum - 1]);
                icon.Contents.Masked = true;
                icon.Contents.MaskLayer = IconMaskLayer;
            } 
        }
    }
}
