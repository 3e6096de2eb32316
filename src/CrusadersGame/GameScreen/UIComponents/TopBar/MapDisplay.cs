/*
 * Shows one campaign map at a time, treating each map as a block of five area levels (1–5, 6–10,
 * ...), with arrow buttons and flicks that slide to the neighbouring block. Only currentMap stays
 * on screen. During a slide, nextMap, the mask and the cover are added and both maps are tweened
 * together, then TransitionFinished moves currentMap into place with the new graphic and removes
 * the extra children. Layout must run before any slide, since it sets the slide positions and the
 * mask box.
 */
using System;
using System.Collections.Generic;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
    class MapDisplay : Drawable
    {
        /// <summary>
        /// Raised with the level picked in either map container; dropped when no handler is set.
        /// </summary>
        public Action<int> AreaSelected;

        Drawable mask = new Drawable();

        CrusadersGameController gameController;

        DrawableButton leftArrow;
        DrawableButton rightArrow;

        /// <summary>
        /// Only currentMap is a permanent child; nextMap joins the display only while a slide runs
        /// and is set masked from the start.
        /// </summary>
        MapContainer currentMap;
        MapContainer nextMap;

        float slideStartPos;
        float slideEndPos;

        /// <summary>
        /// Set while a tween runs so that further arrow clicks and flicks are ignored until
        /// TransitionFinished clears it.
        /// </summary>
        bool slideActive;

        AreaLevel areaLevel;
        MapDef mapDef;
        int currentLevel;
        int highestAvailableArea;
        string nodeIcon;

        Engine.Utilities.SimpleTween tx;

        List<Drawable> mapNodes = new List<Drawable>();
        Drawable mapNodeCover = new Drawable();


        public MapDisplay(CrusadersGameController gameController, string nodeIcon = "MapNodeUI", string arrowIcon = "YellowArrowButton", string areaArrowIcon = "NextAreaArrow", string bossIcon = "Cape_Back_SkullShield", int scale = 1)
        {
            this.nodeIcon = nodeIcon;
            this.gameController = gameController;

            currentMap = new MapContainer(gameController, true, nodeIcon, areaArrowIcon, bossIcon, scale);
            nextMap = new MapContainer(gameController, true, nodeIcon, areaArrowIcon, bossIcon, scale);
            leftArrow = new DrawableButton(arrowIcon);
            rightArrow = new DrawableButton(arrowIcon);

            currentMap.AreaSelected = MapAreaSelected;
            nextMap.AreaSelected = MapAreaSelected;

            addChild(currentMap);
            addChild(leftArrow);
            addChild(rightArrow);

            currentMap.MouseFlick = MapFlicked;
            mapNodeCover.Alpha = 0;

            leftArrow.OnClick += SlideMapLeft;
            rightArrow.OnClick += SlideMapRight;

            mask.GetSprite().SetAsMask();
            nextMap.SetAllMasked();
        }

        /// <summary>
        /// Only horizontal speeds above 10 count. A positive x velocity brings in the earlier
        /// block, and each direction is allowed only while its arrow is enabled.
        /// </summary>
        void MapFlicked(Drawable e, Vector2 velocity)
        {
            if (Math.Abs(velocity.x) > 10)
            {
                if (velocity.x > 0)
                {
                    if(leftArrow.Enabled)
                    {
                        SlideMapLeft();
                    }
                } else
                {
                    if (rightArrow.Enabled)
                    {
                        SlideMapRight();
                    }
                }
            }

        }
        void MapAreaSelected(int level)
        {
            if (AreaSelected != null)
            {
                AreaSelected(level);
            }
        }
        /// <summary>
        /// The two arrows are rotated opposite ways and their Y values differ by one arrow height.
        /// slideStartPos is the map's rest X, and slideEndPos lies one map width to its right.
        /// </summary>
        public void Layout()
        {
            int buffer = 10;
            currentMap.X = buffer + leftArrow.Width;
            leftArrow.X = 0;
            leftArrow.Y = (currentMap.Height + leftArrow.Height) / 2;
            leftArrow.rotation = 90;

            rightArrow.X = currentMap.X + currentMap.MapWidth + buffer + leftArrow.Width;
            rightArrow.Y = leftArrow.Y - leftArrow.Height;
            rightArrow.rotation = -90;

            slideStartPos = currentMap.X;
            slideEndPos = slideStartPos + currentMap.MapWidth;
            mask.GetSprite().SetAsBox(currentMap.MapWidth, currentMap.MapHeight, Color.black, Color.black);
            mapNodeCover.GetSprite().SetAsBox(currentMap.MapWidth, currentMap.MapHeight, Color.black, Color.black);

            mask.X = currentMap.X;
            mask.Y = currentMap.Y;
        }

        /// <summary>
        /// With highestAvailableArea 12, ((12 - 1) / 5) * 5 = 10, so the right arrow is on for
        /// levels up to 10, because the next block 11–15 holds 12, and off from 11. The left arrow
        /// is off for levels 1–5.
        /// </summary>
        public void UpdateDisplay(AreaLevel currentArea, int currentAreaID, int highestAvailableArea)
        {
            this.highestAvailableArea = highestAvailableArea;

            areaLevel = currentArea;
            mapDef = CrusadersGameDataSet.Instance.GetMapDefByID(currentArea.AreaDef.MapID);
            currentLevel = currentAreaID;
            currentMap.Init(areaLevel, currentLevel, highestAvailableArea);

            leftArrow.Enabled = areaLevel.Level > 5;
            rightArrow.Enabled = areaLevel.Level <= ((highestAvailableArea - 1) / 5) * 5;
        }

        /// <summary>
        /// The target is the last level of the previous block: level 12 gives ((12 - 1) / 5) * 5 -
        /// 1 = 9, inside block 6–10. The early return stops a slide from the first block.
        /// </summary>
        void SlideMapLeft()
        {
            if (areaLevel.Level <= 5)
            {
                return;
            }
            if (slideActive == false)
            {
                slideActive = true;

                addChild(mask);
                setChildIndex(mask, 0);
                addChild(nextMap);
                addChild(mapNodeCover);

                currentMap.SetAllMasked();
                currentMap.Init(areaLevel, currentLevel, highestAvailableArea);
                areaLevel = CrusadersGameDataSet.Instance.GetCampaignDefByID(areaLevel.AreaDef.CampaignID).GetAreaByLevel(gameController.ActiveCampaignData, (((areaLevel.Level - 1) / 5) * 5) - 1);
                mapDef = CrusadersGameDataSet.Instance.GetMapDefByID(areaLevel.AreaDef.MapID);
                nextMap.Init(areaLevel, currentLevel, highestAvailableArea);
                // nextMap starts one map width to the left. The tween moves currentMap to
                // slideEndPos and keeps nextMap one width behind it, so nextMap ends at the rest
                // position.
                nextMap.X = currentMap.X - currentMap.MapWidth;
                nextMap.Y = currentMap.Y;

                mapNodeCover.X = 0;

                tx = new Engine.Utilities.SimpleTween((v) => { currentMap.X = v; nextMap.X = v - currentMap.MapWidth; }, Engine.Utilities.SimpleTween.TweenType.EaseLinear, currentMap.X, slideEndPos, 0.3f);
                tx.OnFinish += TransitionFinished;
            }
        }

        void SlideMapRight()
        {
            if (slideActive == false)
            {
                slideActive = true;

                addChild(mask);
                setChildIndex(mask, 0);
                addChild(nextMap);
                addChild(mapNodeCover);

                currentMap.SetAllMasked();
                currentMap.Init(areaLevel, currentLevel, highestAvailableArea);
                // The target is the first level of the next block: level 7 gives ((7 - 1) / 5) * 5
                // + 6 = 11, the start of block 11–15.
                areaLevel = CrusadersGameDataSet.Instance.GetCampaignDefByID(areaLevel.AreaDef.CampaignID).GetAreaByLevel(gameController.ActiveCampaignData, (((areaLevel.Level - 1) / 5) * 5) + 6);
                mapDef = CrusadersGameDataSet.Instance.GetMapDefByID(areaLevel.AreaDef.MapID);
                nextMap.Init(areaLevel, currentLevel, highestAvailableArea);
                nextMap.X = currentMap.X + currentMap.MapWidth;
                nextMap.Y = currentMap.Y;

                mapNodeCover.X = currentMap.MapWidth;

                // This mirrors the left slide: currentMap moves to one width left of rest, while
                // nextMap, one width to its right, arrives at rest.
                tx = new Engine.Utilities.SimpleTween((v) => { currentMap.X = v; nextMap.X = v + currentMap.MapWidth; }, Engine.Utilities.SimpleTween.TweenType.EaseLinear, currentMap.X, slideStartPos - currentMap.MapWidth, 0.3f);
                tx.OnFinish += TransitionFinished;
            }
        }

        /// <summary>
        /// currentMap takes nextMap's final spot and the new map graphic, is unmasked and re-inited
        /// with the new areaLevel. The slide-only children are then removed and the arrows are set
        /// by the same rule as in UpdateDisplay.
        /// </summary>
        void TransitionFinished()
        {
            currentMap.X = nextMap.X;
            currentMap.Y = nextMap.Y;
            currentMap.Map.LoadFromGraphicID(mapDef.GraphicID);
            currentMap.UnmaskAll();
            currentMap.Init(areaLevel, currentLevel, highestAvailableArea);

            removeChild(mask);
            removeChild(nextMap);
            removeChild(mapNodeCover);
            slideActive = false;

            leftArrow.Enabled = areaLevel.Level > 5;
            rightArrow.Enabled = areaLevel.Level <= ((highestAvailableArea - 1) / 5) * 5;

        }
    }
}
