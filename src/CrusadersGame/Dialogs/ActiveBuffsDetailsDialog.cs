/*
 * Lists the player's active buffs in a masked, recycling scroll pane inside a popup that opens
 * with an expand transition. Init stores the grouped buff boxes and adds one scroll item per box,
 * measuring each row's height with a single scratch row. The pane takes pooled row views through
 * GetBuffItem and returns them through ReturnBuffDescriptionItem. About once a second, Update
 * rebuilds the list and resizes the pane, scroll bar, mask and background; it also hides the
 * dialog when there are no groups and clamps the scroll percent to 0..1. Mouse-down and flick
 * handlers are added in Show and removed in Hide, and they scroll only when the pointer is over
 * the background. ActiveBuffsDetailsItem draws one row: icon, rarity-coloured name, remaining
 * time, effect text and a divider line.
 */
using System;
using Engine.Display;
using Engine.Dialogs;
using System.Collections.Generic;

using Engine.Utilities;
using UnityEngine;

using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using Engine.Core;
using System.Linq;
using CrusadersGame.GameScreen.UIComponents.TopBar;

namespace CrusadersGame.Dialogs
{
    class ActiveBuffsDetailsDialog : Dialog
    {
        CrusadersGameController controller;

        /// <summary>
        /// Init replaces this with the caller's dictionary object, so changes the caller makes to
        /// it appear at the next refresh.
        /// </summary>
        Dictionary<string, List<ActiveBuffBox>> buffBoxes = new Dictionary<string, List<ActiveBuffBox>>();
        /// <summary>
        /// The sum of every row's measured height plus 10 pixels per row. The visible area is this
        /// value capped at maxBoxHeight.
        /// </summary>
        float boxHeight;

        Drawable background = new Drawable("UIPhone_TopBar_Box");
        Drawable mask = new Drawable();

        ScrollPaneVHRecycling<ActiveBuffBox, ActiveBuffsDetailsItem> buffDescriptionScrollPane = new ScrollPaneVHRecycling<ActiveBuffBox, ActiveBuffsDetailsItem>();
        ScrollBar scrollPaneController = new ScrollBar();

        float boxWidth = 450;
        int maxBoxHeight = 400;
        float timer = 0;

        SimpleTween scaleXAnim = new SimpleTween();
        SimpleTween scaleYAnim = new SimpleTween();
        SimpleTween posXAnim = new SimpleTween();

        /// <summary>
        /// Used only to measure row heights before items are added. It is never placed in the pane.
        /// </summary>
        ActiveBuffsDetailsItem tempItemBox = new ActiveBuffsDetailsItem();

        ObjectPool<ActiveBuffsDetailsItem> activeBuffDetailsItemPool = new ObjectPool<ActiveBuffsDetailsItem>();

        float animTime = 0.3f;

        public ActiveBuffsDetailsDialog(Drawable parentClip) : base(parentClip)
        {
            addChild(background);

            background.addChild(mask);
            background.addChild(buffDescriptionScrollPane);

            scrollPaneController.SetScrollPane(buffDescriptionScrollPane);
            scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);

            background.NineRect = new Rect(0.45f, 0.45f, 0.46f, 0.46f);
            // Mask layer 15 matches the MaskLayer that GetBuffItem sets on every row, so rows are
            // clipped to the mask box.
            mask.GetSprite().SetAsMask(15);
            ClickBackgroundToClose = true;

            // Replaces the dialog's transitioner with an expand transition. Show supplies its
            // start and end points.
            dt = new DialogTransitionerExpand(this);
        }

        public void Init(CrusadersGameController controller, Dictionary<string, List<ActiveBuffBox>> buffBoxes)
        {
            this.controller = controller;
            this.buffBoxes = buffBoxes;

            SetBuffDetailItems();

            Layout();
        }

        void SetBuffDetailItems()
        {
            buffDescriptionScrollPane.ClearPane();

            boxHeight = 0;

            // Groups are walked in the reverse of the dictionary's enumeration order. Boxes within
            // a group keep their list order.
            foreach (var buffBoxList in buffBoxes.Values.Reverse())
            {
                foreach (var buffBox in buffBoxList)
                {
                    // A row's height depends on its wrapped effect text, so the scratch row is
                    // initialised with the real data to measure it before the scroll item is
                    // sized.
                    tempItemBox.Init(controller, buffBox, boxWidth);

                    buffDescriptionScrollPane.AddItem
                    (
                        new RecycledScrollItem<ActiveBuffBox, ActiveBuffsDetailsItem>
                        (
                            buffBox,
                            (int)boxWidth,
                            ((int)tempItemBox.ItemHeight + 10),
                            GetBuffItem,
                            ReturnBuffDescriptionItem
                        )
                    );

                    // For example, rows measuring 60 and 80 give a boxHeight of 70 + 90 = 160.
                    boxHeight += tempItemBox.ItemHeight + 10;
                }
            }
        }

        ActiveBuffsDetailsItem GetBuffItem(ActiveBuffBox data)
        {
            ActiveBuffsDetailsItem buffItem = activeBuffDetailsItemPool.GetNextObject();

            // Pooled rows may come back from any earlier use, so masking and the mask layer are
            // set on every fetch.
            buffItem.Masked = true;
            buffItem.MaskLayer = 15;

            buffItem.Init(controller, data, boxWidth);

            return buffItem;
        }

        private void ReturnBuffDescriptionItem(ActiveBuffsDetailsItem returnItem)
        {
            activeBuffDetailsItemPool.ReturnObject(returnItem);
        }

        public void Show(float x, float y)
        {
            // Hide removes these handlers again, so they are active only while the dialog is
            // shown.
            MouseUpdater.Instance.MouseDown += GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            // Starts the panel one box width to the left of the dialog's origin. The transition's
            // start and end points are both (x, y).
            background.X = -boxWidth;
            ((DialogTransitionerExpand)dt).SetValues(x, y, x, y, false);

            ShowDialog();

            DialogManager.Instance.AddDialogToUpdate(this);
        }

        void GlobalMouseFlick(Vector2 e)
        {
            // The hit test uses the current mouse position, and e is passed on to the scroll bar
            // unchanged.
            if(background.ScreenRect.Contains(MouseUpdater.MousePos))
            {
                scrollPaneController.Flicked(null, e);
            }
        }
        void GlobalMouseDown(Vector2 e)
        {
            if (background.ScreenRect.Contains(e))
            {
                scrollPaneController.BeginTouchScroll(null);
            }
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);

            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;
        }

        public override void Update(float timeElapsed)
        {
            timer += timeElapsed;

            if (timer > 1)
            {
                SetBuffDetailItems();

                // The visible height is capped at 400. For example, a boxHeight of 520 gives 400,
                // and a boxHeight of 230.5 gives 230.
                int boxToDrawHeight = boxHeight > maxBoxHeight ? maxBoxHeight : (int)boxHeight;

                scrollPaneController.SetHeight(boxToDrawHeight);


                buffDescriptionScrollPane.Init(boxToDrawHeight, 1, false);

                buffDescriptionScrollPane.UpdateItemPositions();


                // 10 pixels of padding are added to the visible height.
                background.Height = boxToDrawHeight + 10;

                // The mask is 10 pixels smaller than the box in each dimension. With a width of
                // 450 and a visible height of 400, it is 440 by 390.
                mask.GetSprite().SetAsBox((int)boxWidth - 10, (boxToDrawHeight - 10), Color.black, Color.black);
                timer = 0;
            }

            // Checked every frame, not just on the one-second refresh. Once the caller's
            // dictionary has no groups, the dialog hides itself.
            if (buffBoxes.Values.Count == 0)
            {
                Hide();
            }

            // Keeps the scroll position within 0..1 after a drag or flick has moved it past either
            // end.
            if (buffDescriptionScrollPane.ScrollPercent < 0)
            {
                buffDescriptionScrollPane.SetScrollPercent(0);
            }
            else if (buffDescriptionScrollPane.ScrollPercent > 1)
            {
                buffDescriptionScrollPane.SetScrollPercent(1);
            }
        }

        public void Layout()
        {
            // Applies the same sizing as the timed refresh in Update, and also positions the pane
            // and the mask 10 pixels in from the background's corner.
            background.Width = boxWidth;

            int boxToDrawHeight = boxHeight > maxBoxHeight ? maxBoxHeight : (int)boxHeight;

            scrollPaneController.SetHeight(boxToDrawHeight);


            buffDescriptionScrollPane.Init(boxToDrawHeight, 1, false);

            buffDescriptionScrollPane.UpdateItemPositions();

            background.Height = boxToDrawHeight + 10;

            buffDescriptionScrollPane.X = 10;
            buffDescriptionScrollPane.Y = 10;
            mask.GetSprite().SetAsBox((int)boxWidth - 10, (boxToDrawHeight - 10), Color.black, Color.black);
            mask.X = buffDescriptionScrollPane.X;
            mask.Y = buffDescriptionScrollPane.Y;
        }
    }

    class ActiveBuffsDetailsItem : Drawable
    {
        // Icon for buff
        UniformScaledGraphic icon = new UniformScaledGraphic(38, 38, 1);

        // Name of buff
        Drawable nameText = new Drawable();

        // Remaining duration
        Drawable durationText = new Drawable();

        // Effect
        Drawable effectText = new Drawable();

        Drawable line = new Drawable("LineFade");

        float itemWidth = 400;
        float itemHeight = 50;
        public float ItemHeight { get { return itemHeight; } }

        public ActiveBuffsDetailsItem()
        {
            addChild(icon);
            addChild(nameText);
            addChild(durationText);
            addChild(effectText);

            addChild(line);
            line.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);

            effectText.Tint = Color.yellow;
        }

        /// <summary>
        /// Maps rarity 0 to 5 onto white, grey, green, blue, purple and red. Any other value falls
        /// back to white.
        /// </summary>
        private Color RarityColor(int index)
        {
            switch (index)
            {
                case 0:
                    return Color.white;
                case 1:
                    return new Color(0.73f, 0.73f, 0.73f);
                case 2:
                    return Color.green;
                case 3:
                    return new Color(0, 0.4f, 1);
                case 4:
                    return new Color(0.72f, 0.31f, 1);
                case 5:
                    return Color.red;
                default:
                    return Color.white;
            }
        }

        public void Init(CrusadersGameController controller, ActiveBuffBox buffBox, float boxWidth)
        {
            itemWidth = boxWidth;

            BuffDef buff = buffBox.Def;

            // The divider is 80% of the row width, and Layout centres it.
            line.Width = itemWidth * .8f;
            nameText.SetText(buff.Name, "Grobold20");
            // The remaining time is truncated to whole seconds before it is formatted.
            durationText.SetText(Utils.FormatTime2((int)buff.RemainingTime, Utils.TimeResolution.Seconds, false, 2), "Verdana16");
            nameText.Tint = RarityColor((int)buff.RarityValue);

            // Effect text wraps at 80% of the dialog's box width.
            effectText.TextAreaWidth = boxWidth * 0.8f;

            // Buffs that cannot be used show a localized notice instead of their effect
            // description.
            if (buff.CanUse)
            {
                EffectDescription effDesc = new EffectDescription(controller, (IEffectSource)buff, EffectDescription.DescriptionType.Normal);

                effDesc.InitFromEffectString(buff.CurrentEffectString);

                effectText.SetText(effDesc.GetDescription(), "Verdana16");
            }
            else
            {
                effectText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("active_buff_tooltip_cannot_use"), "Verdana16");
            }

            icon.SetGraphicByID(buff.Graphic);

            Layout();
        }

        public void Layout()
        {
            nameText.X = icon.MaxWidth + 5;
            durationText.X = itemWidth - durationText.TextWidth - 25;
            durationText.Y = nameText.Y + (nameText.TextHeight - durationText.TextHeight) / 2;

            effectText.X = nameText.X;
            effectText.Y = nameText.Y + nameText.TextHeight;

            // For example, a 450 row with a 360 line gives X = 45 + 10 = 55.
            line.X = (itemWidth - line.Width) / 2 + 10;
            line.Y = effectText.Y + effectText.TextHeight + 10;

            // The row height counts only the name and effect text plus 10. The dialog adds another
            // 10 per row when it sizes the scroll items.
            itemHeight = nameText.TextHeight + effectText.TextHeight +10;
        }
    }
}
