/*
 * Shows one chest type as a column of up to three pooled draggable chests over a dark translucent
 * box, with a count label and an optional "Multi" button. The chests array holds the shown slots
 * from top to bottom at Y 110, 180 and 250. Only slot 0 can be dragged or auto-opened. Init fills
 * the slots from the count, AddChest adds one chest, and AddToEnd uses up the top chest, shifts
 * the rest up and slides them into place. Scroll handlers can be attached to the background box so
 * that flicks on it reach a surrounding pane.
 */
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using System;
using UnityEngine;

namespace CrusadersGame.Dialogs.OpenChest
{
    public class ChestStack : Drawable
    {
        /// <summary>
        /// This caps both the chests array length and the number of chests drawn, whatever Count
        /// says.
        /// </summary>
        private const int MaxChestsShown = 3;
        /// <summary>
        /// Set in Init to (foreground width + 2) / 2 and used as the X of every slot.
        /// </summary>
        private float chestX;
        private const int StartY = 110;
        private const int padding = 5;
        private ChestTypeDef type;
        private int count;
        private IDragChestReceiver receiver;

        /// <summary>
        /// Set by AddScrollPaneEvents, so callers can check whether handlers are already attached.
        /// </summary>
        private bool hasScrollPaneEvents = false;

        protected Drawable background = new Drawable();
        protected Drawable countText = new Drawable();
        protected Drawable countTextShadow = new Drawable();
        protected Drawable foreground = new Drawable("ChestOpen_ChestContainer");
        protected DrawableButton multiButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        private Drawable moveDrawable = new Drawable();
        private ObjectPool<DragChest> chestPool = new ObjectPool<DragChest>();
        private DragChest[] chests = new DragChest[MaxChestsShown];
        private CountWaiter slideWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);


        public ChestStack() : base()
        {
            this.SetGameObjectName("ChestStack");
            this.background.Alpha = 0.6f;
            this.addChild(this.background);
            // The box matches the foreground's width but is 20 px shorter and sits 20 px lower, so
            // both end at the same bottom edge.
            this.background.GetSprite().SetAsBox((int)foreground.Width, (int)foreground.Height - 20, Color.black, Color.black);
            this.background.Y = (float)20;
            foreground.MouseEnabled = false;
            this.addChild(foreground);
            countText.SetTint(Color.yellow);
            countTextShadow.SetTint(Color.black);
            addChild(countTextShadow);
            addChild(countText);

            multiButton.MatchTextSize = false;
            multiButton.SetButtonText("Multi", "Grobold18", "left", 1);
            multiButton.SetWidth(100);
            multiButton.SetHeight(75);
            // The button is only put on the display by EnableMultiButton.
            multiButton.OnClick = this.MultiButtonClicked;
        }

        public ChestTypeDef Type
        {
            get { return type; }
        }

        public int Count
        {
            get
            {
                return count;
            }
            // Both labels are rewritten and centred over the foreground. The shadow sits 1 px to
            // the right, and Init sets it 1 px lower.
            internal set
            {
                count = value;
                this.countText.SetText(Utils.FormatNumber(this.count), "Grobold20", "left", 1);
                this.countTextShadow.SetText(Utils.FormatNumber(this.count), "Grobold20", "left", 1);
                this.countText.X = (this.foreground.Width + 2 - this.countText.TextWidth) / 2;
                this.countTextShadow.X = this.countText.X + 1;
            }
        }

        public Drawable MoveDrawable
        {
            get { return moveDrawable; }
        }

        public void MultiButtonClicked()
        {
            GameDialogs.Instance.ShowMultiChestAmountDialog(this.type, this);
        }

        public void EnableMultiButton()
        {
            this.addChild(this.multiButton);
            this.multiButton.X = (this.foreground.Width - multiButton.Width) / 2;
            this.multiButton.Y = this.foreground.Y + this.foreground.Height - multiButton.Height - 5;
        }

        /// <summary>
        /// Clears the labels and returns every shown chest to the pool. The count field is left
        /// unchanged.
        /// </summary>
        public void Reset()
        {
            this.countText.SetText(string.Empty, "Grobold22", "left", 1);
            this.countTextShadow.SetText(string.Empty, "Grobold22", "left", 1);
            for (int i = 0; i < this.chests.Length; i++)
            {
                if (this.chests[i] != null)
                {
                    this.removeChild(this.chests[i]);
                    this.chestPool.ReturnObject(this.chests[i]);
                    this.chests[i] = null;
                }
            }
        }

        /// <summary>
        /// For example, count 5 fills slots 0 to 2, while count 1 fills slot 0 and returns any
        /// chests in slots 1 and 2 to the pool. Chests already in a slot are reused and placed
        /// again.
        /// </summary>
        public void Init(ChestTypeDef type, int count, IDragChestReceiver receiver)
        {
            this.type = type;
            this.receiver = receiver;
            this.Reset();
            this.countText.Y = 15;
            this.countTextShadow.Y = this.countText.Y + 1;
            this.Count = count;
            int numChestsShown = Math.Min(MaxChestsShown, count);
            this.chestX = (this.foreground.Width + 2) / 2;
            for (int i = 0; i < this.chests.Length; i++)
            {
                if (i < numChestsShown)
                {
                    if (chests[i] == null)
                    {
                        this.chests[i] = this.GetChest();
                    }
                    this.PlaceChest(i);
                }
                else if (this.chests[i] != null)
                {
                    this.removeChild(this.chests[i]);
                    this.chestPool.ReturnObject(this.chests[i]);
                    this.chests[i] = null;
                }
            }
        }

        private void PlaceChest(int i)
        {
            chests[i].Init(this.type, null, string.Empty);
            chests[i].InitReceiver(this.receiver);
            // Inserting right after the background in child order keeps each chest between the box
            // and the foreground container.
            this.addChildAt(this.chests[i], this.getChildIndex(this.background) + 1);
            this.chests[i].X = this.chestX;
            this.chests[i].Y = this.GetYForIndex(i);
        }

        private DragChest GetChest()
        {
            DragChest chest = this.chestPool.GetNextObject();
            chest.Stack = this;            
            return chest;
        }

        public void EnableChestPickup(bool enable)
        {
            // Does nothing when the stack is empty or the top slot has no chest.
            if (this.count > 0 && this.chests[0] != null)
            {
                if (enable)
                {
                    this.chests[0].EnableDragging();
                }
                else
                {
                    this.chests[0].DisableDragging();
                }
            }
        }

        public void AddChest()
        {
            // The count goes up first. Above three, only the label changes. For example, going
            // from 2 to 3 fills slot 2.
            this.Count++;
            if (this.count > MaxChestsShown)
            {
                return;
            }
            // An empty slot for the new count is filled with a chest from the pool.
            int slot = this.count - 1;
            if (this.chests[slot] == null)
            {
                this.chests[slot] = this.GetChest();
                this.PlaceChest(slot);
            }
            this.chests[slot].Visible = true;
        }

        /// <summary>
        /// A dragged chest is re-added just above the background. It is put back at its slot
        /// position only if it is one of the shown slots; otherwise it stays a child where it is.
        /// </summary>
        public void ReturnChest(DragChest chest)
        {
            this.addChildAt(chest, this.getChildIndex(this.background) + 1);
            for (int i = 0; i < this.chests.Length; i++)
            {
                if (this.chests[i] == chest)
                {
                    this.setChildIndex(chest, this.getChildIndex(this.background) + 1);
                    chest.X = this.chestX;
                    chest.Y = this.GetYForIndex(i);
                    return;
                }
            }
        }

        public void AnimateChestsUp()
        {
            // Adds one Wait for each filled slot and calls WaitDone as each slide finishes. When
            // they are balanced, the empty ChestSlideDone runs.
            this.slideWaiter.Init(delegate
            {
                this.ChestSlideDone();
            });
            for (int i = 0; i < this.chests.Length; i++)
            {
                if (this.chests[i] != null)
                {
                    this.slideWaiter.Wait();
                    this.chests[i].SlideTo(this.GetYForIndex(i), delegate
                    {
                        this.slideWaiter.WaitDone();
                    });
                }
            }
        }

        public void ChestSlideDone()
        {
        }

        private float GetYForIndex(int i)
        {
            // Slots are 70 px apart from Y 110: 110, 180 and 250.
            return (float)(StartY + i * 70);
        }

        public void AddToEnd(DragChest dragChest)
        {
            Debug.Log("AddToEnd " + type.Name + " chest type ");

            this.Count--;
            // Shifts the slots up by one and drops slot 0. Slots 1 and 2 briefly hold the same
            // chest until slot 2 is set below.
            for (int i = 1; i < this.chests.Length; i++)
            {
                this.chests[i - 1] = this.chests[i];
            }
            // If more than two chests remain after the decrement, the given chest is reused as the
            // new bottom chest. For example, going from 5 to 4 places it at Y 250. Going from 3 to
            // 2 empties slot 2 and returns it to the pool.
            if (this.count > MaxChestsShown - 1)
            {
                this.addChildAt(dragChest, this.getChildIndex(this.background) + 1);
                this.chests[2] = dragChest;
                dragChest.X = this.chestX;
                dragChest.Y = this.GetYForIndex(2);
            }
            else
            {
                this.chests[2] = null;
                this.chestPool.ReturnObject(dragChest);
            }
            this.AnimateChestsUp();
        }

        public bool AutoOpenChest()
        {
            // Runs the top chest's Clicked handler only when dragging is enabled. It returns true
            // even if no handler is set.
            if (this.chests[0] != null && this.chests[0].DragEnabled())
            {
                if (this.chests[0].Clicked != null)
                {
                    this.chests[0].Clicked(this.chests[0]);
                }
                return true;
            }
            return false;
        }

        public bool HasScrollPaneEvents
        {
            get
            {
                return hasScrollPaneEvents;
            }
        }

        /// <summary>
        /// Handlers are added with +=, so each call adds another pair to the background's events.
        /// </summary>
        public void AddScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouchScroll)
        {
            hasScrollPaneEvents = true;
            background.Events.MouseFlick += flicked;
            background.Events.MouseDown += beginTouchScroll;
        }
    }
}
