/*
 * A collectible drop that animates onto the play area, waits to be picked up, then flips and flies
 * to a target point before handing itself back through a completion callback. Init takes a
 * GooberData describing graphics, animation type, timings and payload, and can wait out a delay.
 * DoAnimation then attaches the goober to the ground layer and runs PopOut, Drop or Hop, whose
 * tween chains end by marking it on the ground. Pickup fires the payload and OnPickUp and plays
 * the flip plus optional text and flash effects. Fly then moves the goober to the fly layer, and
 * Complete detaches it. Setup must run before a pop or drop lands, since AnimationComplete reads
 * the manager.
 */
using System;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Actions;

namespace CrusadersGame.GameScreen.Goobers
{
    public class Goober : Drawable
    {
        /// <summary>
        /// Once this many text or flash effects are live, only a fraction of new ones are shown
        /// (see Pickup).
        /// </summary>
        const int MAX_GOOBER_EFFECT_THRESHOLD = 50;
        const int MAX_GOOBER_EFFECTS_INCREMENT = 25;
        /// <summary>
        /// These counters are static, so they are shared by every goober. Each one is decremented
        /// when its effect finishes.
        /// </summary>
        private static int numTextDrawables;
        private static int numFlashDrawables;
        private GooberManager gooberManager;
        private CrusadersGameController gameController;

        public class GooberData
        {
            public enum ActivateType { MouseOver, Click };
            public enum AnimationType { PopOut, Drop, Hop };

            public GooberData()
            {
                Payload = new GooberPayload(this);
            }

            /// <summary>
            /// Resolves both graphics by ID through GraphicFactory and forwards to the GraphicDef
            /// overload. The name overload below does the same by name.
            /// </summary>
            public GooberData(int dropGraphicID, int pickupGraphicID, string text = "", int flyX = -1, int flyY = -1, int initWidth = 24, int initHeight = 24, Func<Vector2> GooberFlyLocation = null)
                : this(GraphicFactory.Instance.GetGraphicDefByID(dropGraphicID), GraphicFactory.Instance.GetGraphicDefByID(pickupGraphicID), text, flyX, flyY, initWidth, initHeight, GooberFlyLocation)
            {
                
            }

            public GooberData(string dropGraphicName, string pickupGraphicName, string text = "", int flyX = -1, int flyY = -1, int initWidth = 24, int initHeight = 24, Func<Vector2> GooberFlyLocation = null)
                : this(GraphicFactory.Instance.GetGraphicDefByName(dropGraphicName), GraphicFactory.Instance.GetGraphicDefByName(pickupGraphicName), text, flyX, flyY, initWidth, initHeight, GooberFlyLocation)
            {

            }

            /// <summary>
            /// Chains to the parameterless constructor so that Payload is created, then defaults
            /// activation to MouseOver.
            /// </summary>
            public GooberData(GraphicDef dropGraphic, GraphicDef pickupGraphic, string text = "", int flyX = -1, int flyY = -1, int initWidth = 24, int initHeight = 24, Func<Vector2> GooberFlyLocation = null): this()
            {
                this.GooberFlyLocation = GooberFlyLocation;
                this.ActivationType = ActivateType.MouseOver;
                this.DropGraphic = dropGraphic;
                this.PickupGraphic = pickupGraphic;
                this.FlyX = flyX;
                this.FlyY = flyY;
                this.InitWidth = initWidth;
                this.InitHeight = initHeight;
            }

            public void InitPopOut(int xRange, int yRange)
            {
                Animation = AnimationType.PopOut;
                XRange = xRange;
                YRange = yRange;
            }

            /// <summary>
            /// Drop uses XRange only, for a horizontal scatter; YRange keeps its current value.
            /// </summary>
            public void InitDrop(int dropRangeX)
            {
                Animation = AnimationType.Drop;
                XRange = dropRangeX;
            }

            public void InitHop()
            {
                Animation = AnimationType.Hop;
            }

            public void InitClick(Action clicked)
            {
                ActivationType = ActivateType.Click;
                Clicked = clicked;
            }


            public int XRange = 5;
            public int YRange = 5;
            /// <summary>
            /// -1 means no fly target. When GooberFlyLocation is set, it overwrites these values in
            /// Fly.
            /// </summary>
            public int FlyX = -1;
            public int FlyY = -1;
            public string Text = string.Empty;
            public float DropTime = 0.5f;
            public float HopTime = 2;
            public float PopTime = 0.5f;
            public float FlipTime = 0.3f;
            public float FlipCount = 1;
            public float PickupPopScaleStart = 1;
            public float PickupPopScaleEnd = 1;
            public float FlyTime = 0.5f;
            public ActivateType ActivationType;
            public GraphicDef DropGraphic;
            public GraphicDef PickupGraphic;
            public int InitWidth = 24;
            public int InitHeight = 24;
            public Action Clicked;
            public Func<Vector2> GooberFlyLocation;
            public string GooberType = "generic";

            public AnimationType Animation;
            public bool FlashOnPickup;
            public GooberPayload Payload;
        }

        Drawable graphic = new Drawable();

        private bool mouseOver = true;

        private bool showOnScreen = true;

        /// <summary>
        /// Hiding detaches both the graphic and the goober itself, remembering the parent so that
        /// showing it again reattaches it there. Init resets that remembered parent.
        /// </summary>
        public bool ShowOnScreen
        {
            get { return showOnScreen; }
            set
            {
                showOnScreen = value;
                if (showOnScreen)
                {
                    addChild(graphic);
                    if (removedFromParent != null)
                    {
                        removedFromParent.addChild(this);
                    }
                }
                else
                {
                    removeChild(graphic);
                    if (Parent != null)
                    {
                        removedFromParent = Parent;
                        Parent.removeChild(this);
                    }
                }
            }
        }

        private bool active = false;
        public bool Active
        {
            get { return active; }
            set { active = false; }
        }

        private GooberData gooberData = new GooberData();
        public GooberData GooberDataObj
        {
            get { return gooberData; }
        }

        private Action<Goober> completeCallback;

        private SimpleTimer pickupTimer = new SimpleTimer();
        private bool onGround = false;
        public bool OnGround
        {
            get { return onGround; }
        }

        private FloatText floatText = new FloatText();

        private Drawable removedFromParent;
        private Drawable gooberLayer;
        private Drawable gooberFlyLayer;
        public Action<string> OnPickUp;

        public bool MouseOver 
        { 
            get { return mouseOver; } 
        }

        private SimpleTimer delayTimer = new SimpleTimer();
        private SimpleTween tweenX = new SimpleTween();
        private SimpleTween tweenY = new SimpleTween();
        private float popHeight = 30;
        readonly private float[] hopHeights = new float[] { 100, 50, 25};
        protected Drawable arrow = new Drawable("CampaignDialog_MapIcon_Arrow_Clip");
        protected SimpleTween arrowTween = new SimpleTween();

        private SimpleTween flipTween = new SimpleTween();
        private SimpleTween scaleTween = new SimpleTween();
        private float scale = 1;
        Drawable flashDrawable = new Drawable();

        public Goober()
        {
            SetGameObjectName("Goober");
            graphic.OnGraphicLoaded += ScaleGraphicToMinimum;
        }

        /// <summary>
        /// Scales up only when both sides are below InitHeight, using the smaller ratio so neither
        /// side overshoots. A 12 by 8 graphic with InitHeight 24 gives min(2, 3) = 2.
        /// </summary>
        void ScaleGraphicToMinimum(Drawable d)
        {
            float minsize = gooberData.InitHeight;
            float scale = 1;
            if (d.Width < minsize && d.Height < minsize)
            {
                scale = Math.Min(minsize / d.Width, minsize / d.Height);
            }
            d.ScaleX = d.ScaleY = scale;
        }

        readonly private float groundMovementRate = 30;
        private float groundMovementAccumulation;
        /// <summary>
        /// Resets all per-use state so the same goober can be reused. The animation starts from x
        /// and y after a random vertical offset.
        /// </summary>
        public void Init(GooberData gooberData, int x, int y, Drawable gooberLayer, Drawable gooberFlyLayer, Action<Goober> completeCallback, float delay = 0)
        {
            this.gooberData = gooberData;
            this.gooberLayer = gooberLayer;
            this.gooberFlyLayer = gooberFlyLayer;
            X = x;
            Y = y;
            scale = 0.5f;
            ScaleX = 1;
            ScaleY = 1;
            // Shifts Y by between -20 and +40.
            var yOffset = -20 + ((Utils.RandomDouble() * 60));
            Y += (float)yOffset;
            // Pop height is 50 plus a random share of (YRange minus 50). With the default YRange
            // of 5, that gives a height between 5 and 50.
            popHeight = (int)(50 + Utils.RandomDouble() * (gooberData.YRange - MAX_GOOBER_EFFECT_THRESHOLD));
            this.completeCallback = completeCallback;

            if (gooberData.DropGraphic != null)
            {
                graphic.LoadFromGraphicName(gooberData.DropGraphic.Name, gooberData.InitWidth, gooberData.InitHeight);
            }
            showOnScreen = true;
            removedFromParent = null;
            addChild(graphic);

            active = true;
            onGround = false;

            removeChild(arrow);

            // Stopping first keeps a delay left over from a previous use from starting a second
            // animation.
            delayTimer.Stop();
            if (delay > 0)
            {
                delayTimer = new SimpleTimer(delay, DoAnimation, false);
            }
            else
            {
                DoAnimation();
            }

            if (gooberData.ActivationType == GooberData.ActivateType.Click)
            {
                MouseChildren = true;
                MouseEnabled = true;
                // Removing before adding leaves exactly one OnClick subscription, however many
                // times Init runs.
                graphic.Events.MouseDown -= OnClick;
                graphic.Events.MouseDown += OnClick;
            }
            else
            {
                MouseChildren = false;
                MouseEnabled = false;
                graphic.Events.MouseDown -= OnClick;
            }
        }

        protected void DoAnimation()
        {
            // A hidden goober still animates and can still be picked up, but it is not added to
            // the layer.
            if(showOnScreen)
            {
                gooberLayer.addChild(this);
            }

            switch (gooberData.Animation)
            {
                case GooberData.AnimationType.PopOut:
                    PopOut();
                    break;
                case GooberData.AnimationType.Drop:
                    Drop();
                    break;
                case GooberData.AnimationType.Hop:
                    Hop();
                    break;
            }
        }

        public void PopOut()
        {
            // The horizontal target is random within XRange on either side: from X 100 with XRange
            // 5, it lands between 95 and 105. The goober rises for half of PopTime here, and
            // PopTop drops it back the same height over the other half.
            tweenX.Init(x => X = x, SimpleTween.QuadEaseOut, X, (float)(X - gooberData.XRange + Utils.RandomDouble() * gooberData.XRange * 2), gooberData.PopTime);
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseOut, Y, Y - popHeight, gooberData.PopTime / 2);
            tweenY.OnFinish = PopTop;
        }

        protected void PopTop()
        {
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseIn, Y, Y + popHeight, gooberData.PopTime / 2);
            tweenY.OnFinish = AnimationComplete;
        }

        public void Drop()
        {
            // Falls from -20 to the current Y. The end value is read before the next line
            // overwrites Y, which puts the goober at the start point at once.
            tweenX.Init(x => X = x, SimpleTween.EaseLinear, X, (float)(X - gooberData.XRange + Utils.RandomDouble() * gooberData.XRange * 2), gooberData.DropTime);
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseOut, -20, Y, gooberData.DropTime);
            Y = -20;
            tweenY.OnFinish = AnimationComplete;
        }

        protected void AnimationComplete()
        {
            onGround = true;
            // In a tutorial with the short_goobers option, pickup happens automatically after 1
            // second. SetPickupTimerIfNeeded then leaves that running timer alone.
            if (gameController != null && gameController.TutorialActive && gameController.TutorialController.Option("short_goobers"))
            {
                pickupTimer.Start(1, () => Pickup(true));
            }
            SetPickupTimerIfNeeded();
        }

        public void SetPickupTimerIfNeeded()
        {
            if (gooberManager.MinPickupTime != null && !pickupTimer.Active)
            {
                // Only applies when MinPickupTime is set. The delay is floored at 0.001 seconds,
                // so a zero or negative value still schedules an automatic pickup.
                pickupTimer.Start((float)Math.Max(.001, (double)gooberManager.MinPickupTime), () => Pickup(true));
            }
        }

        public void StopPickupTimer()
        {
            pickupTimer.Stop();
        }

        public void Hop()
        {
            // Normally the goober bounces through all three hop heights over 2 seconds. With
            // SkipChestDrop it starts at the last index, so only the 25-pixel hop runs, over 0.75
            // seconds.
            int index = 0;
            gooberData.HopTime = 2f;
            if (User.UserOptions.SkipChestDrop)
            {
                index = 2;
                gooberData.HopTime = 0.75f;
            }
            tweenX.Init(x => X = x, SimpleTween.QuadEaseOut, X, gooberData.FlyX, gooberData.HopTime);
            HopY(index);
        }

        public void HopY(int index)
        {
            // Each rise and each fall takes HopTime divided by six, which is 1/3 second for a
            // HopTime of 2. When skipping, the single hop's rise and fall each take half of
            // HopTime.
            float time = gooberData.HopTime / (hopHeights.Length * 2);
            if (User.UserOptions.SkipChestDrop)
            {
                time = gooberData.HopTime / 2;
            }
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseOut, Y, Y - hopHeights[index], time);

            tweenY.OnFinish = delegate ()
            {
                HopTop(index);
            };
        }

        public void HopTop(int index)
        {
            float time = gooberData.HopTime / (hopHeights.Length * 2);
            if (User.UserOptions.SkipChestDrop)
            {
                time = gooberData.HopTime / 2;
            }
            // Each fall lands on FlyY rather than the starting Y, while the X tween runs across
            // the whole HopTime toward FlyX.
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseIn, Y, gooberData.FlyY, time);

            // After the last height, the chain ends in HopComplete instead of starting another
            // hop.
            if (index < hopHeights.Length - 1)
            {
                tweenY.OnFinish = delegate ()
                {
                    HopY(index + 1);
                };
            }
            else
            {
                tweenY.OnFinish = HopComplete;
            }
        }

        /// <summary>
        /// Unlike PopOut and Drop, this path starts no pickup timer; it shows the arrow and waits.
        /// </summary>
        protected void HopComplete()
        {
            PointToGoober();
            onGround = true;
        }

        private void PointToGoober()
        {
            arrow.Rotation = -90;
            addChild(arrow);
            arrow.X = 0;
            arrow.Y = -300;
            // The arrow moves from 300 above down to one scaled graphic height above the graphic's
            // Y, over 1 second.
            float y = graphic.Y - (graphic.Height * graphic.ScaleY);
            arrowTween.Init(a => arrow.Y = a, SimpleTween.QuadEaseOut, arrow.Y, y, 1);
        }

        public void Pickup(bool automatic)
        {
            // The arrow is removed even when the rest of the call is ignored.
            removeChild(arrow);

            // Ignores a pickup during the landing animation, and ignores a second pickup because
            // onGround is cleared below.
            if (!onGround)
            {
                return;
            }

            if (gooberData != null && gooberData.Payload != null)
            {
                gooberData.Payload.PickedUp(gameController, automatic);
            }

            if (OnPickUp != null)
            {
                OnPickUp(gooberData.GooberType);
            }

            SoundPlayer.Instance.PlaySound(25, 0.5f, true);
            onGround = false;
            
            if (showOnScreen && gooberData.PickupGraphic != null)
            {
                graphic.LoadFromGraphicName(gooberData.PickupGraphic.Name, 48, 48);
            }

            // ScaleX follows the cosine of the angle, so each unit of FlipCount is one full turn
            // of the flip. Meanwhile scaleTween changes scale over half of FlipTime.
            flipTween.Init(t =>
            {
                ScaleX = (float)Math.Cos(t) * scale;
                ScaleY = scale;
            }, SimpleTween.EaseLinear, 0, (float)(Math.PI * 2 * gooberData.FlipCount), gooberData.FlipTime);
            // Fly starts only when the flip ends.
            flipTween.OnFinish = Fly;
            scaleTween.Init(t =>
            {
                scale = t;
            }, SimpleTween.QuadEaseOut, gooberData.PickupPopScaleStart, gooberData.PickupPopScaleEnd, gooberData.FlipTime / 2);
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseOut, Y, Y - 50, gooberData.FlipTime);
            // Cleared so that an earlier OnFinish, such as AnimationComplete or a hop step, cannot
            // fire when this rise ends.
            tweenY.OnFinish = null;

            if (showOnScreen && gooberData.Text != string.Empty)
            {
                bool showText = true;
                if (numTextDrawables >= MAX_GOOBER_EFFECT_THRESHOLD)
                {
                    // Past the threshold, text shows only when the live count is divisible by
                    // count/25. At 50 the divisor is 2, so it shows; at 51 it does not; at 75 the
                    // divisor is 3.
                    showText = numTextDrawables % (numTextDrawables / MAX_GOOBER_EFFECTS_INCREMENT) == 0;
                }

                if (showText)
                {
                    floatText.Play(gooberData.Text, Color.white, (int)X, (int)Y, () => { numTextDrawables--; }, gooberFlyLayer);
                    numTextDrawables++;
                }
            }

            if (showOnScreen && gooberData.FlashOnPickup)
            {
                bool showFlash = true;
                if (numFlashDrawables >= MAX_GOOBER_EFFECT_THRESHOLD)
                {
                    showFlash = numFlashDrawables % (numFlashDrawables / MAX_GOOBER_EFFECTS_INCREMENT) == 0;
                }
                if (showFlash)
                {
                    if (gooberData.PickupGraphic != null)
                    {
                        flashDrawable.LoadFromGraphicName(gooberData.PickupGraphic.Name, 48, 48);
                    }
                    flashDrawable.GetSprite().Additive = true;
                    // A local tween fades the additive flash in over 0.5 seconds, then removes it
                    // and releases its place in the shared count.
                    SimpleTween tween = new SimpleTween(f => flashDrawable.Alpha = f, SimpleTween.QuadEaseOut, 0, 1, 0.5f);
                    addChild(flashDrawable);
                    numFlashDrawables++;
                    tween.OnFinish = delegate()
                    {
                        numFlashDrawables--;
                        removeChild(flashDrawable);
                    };
                }
            }
        }

        public void Fly()
        {
            if(showOnScreen)
            {
                gooberFlyLayer.addChild(this);
            }
            // The location callback is read when the flip ends, not at Init. It writes the result
            // into FlyX and FlyY on the GooberData.
            if (gooberData.GooberFlyLocation != null)
            {
                Vector2 targetVec = gooberData.GooberFlyLocation();
                gooberData.FlyX = (int)targetVec.x;
                gooberData.FlyY = (int)targetVec.y;
            }
            tweenX.Init(x => X = x, SimpleTween.QuadEaseOut, X, gooberData.FlyX, gooberData.FlyTime);
            tweenY.Init(y => Y = y, SimpleTween.QuadEaseOut, Y, gooberData.FlyY, gooberData.FlyTime);
            // Shrinks the goober from 1 to 0.7 while flying, setting both axes directly now that
            // the flip is over.
            scaleTween.Init(t =>
            {
                scale = t;
                ScaleX = scale;
                ScaleY = scale;
            }, SimpleTween.QuadEaseOut, 1, 0.7f, gooberData.FlyTime);
            tweenY.OnFinish = FlyComplete;
        }

        public void FlyComplete()
        {
            Complete();
        }

        /// <summary>
        /// Reached after flying, or straight from a click. It detaches the goober, marks it
        /// inactive and hands it to the callback given to Init.
        /// </summary>
        public void Complete()
        {
            if (Parent != null)
            {
                Parent.removeChild(this);
            }
            active = false;
            if (completeCallback != null)
            {
                completeCallback(this);
            }
        }

        public void Update(float timeElapsed)
        {
            // Only mouse-over goobers drift left, 1 pixel per whole unit at 30 units a second.
            // Starting from zero, a 0.05-second frame adds 1.5, moves the goober 1 pixel and
            // carries 0.5.
            if (gooberData.ActivationType == GooberData.ActivateType.MouseOver)
            {
                groundMovementAccumulation += timeElapsed * groundMovementRate;
                while (groundMovementAccumulation > 1)
                {
                    groundMovementAccumulation--;
                    X -= 1;
                }
            }
        }

        Vector2 p1 = new Vector2();
        Vector2 p2 = new Vector2();
        /// <summary>
        /// Returns the straight-line distance from the given point to the goober's position, using
        /// two reused vector fields.
        /// </summary>
        public float DistanceTo(float x, float y)
        {
            p1.x = x;
            p1.y = y; 
            p2.x = X;
            p2.y = Y; 
            return (p1 - p2).magnitude;
        }

        /// <summary>
        /// Click activation skips pickup, the payload and flight: the Clicked action runs and the
        /// goober completes at once.
        /// </summary>
        public void OnClick(Drawable d)
        {
            if (gooberData != null && gooberData.Clicked != null)
            {
                gooberData.Clicked();
            }
            Complete();
        }

        /// <summary>
        /// Supplies the controller handed to the payload and the manager whose MinPickupTime drives
        /// automatic pickup.
        /// </summary>
        public void Setup(GooberManager gooberManager, CrusadersGameController gameController)
        {
            this.gameController = gameController;
            this.gooberManager = gooberManager;
        }

        /// <summary>
        /// Stops every member timer and tween and detaches the goober, without calling the
        /// completion callback.
        /// </summary>
        public void Clear()
        {
            delayTimer.Stop();
            tweenX.Stop();
            tweenY.Stop();
            pickupTimer.Stop();
            arrowTween.Stop();
            removeChild(arrow);
            flipTween.Stop();
            scaleTween.Stop();
            active = false;
            RemoveFromParent();
        }

        public void SetGooberTint(Color color)
        {
            // Assigns the tint only when it differs from the current one.
            if (graphic.Tint != color) graphic.Tint = color;
        }
    }
}
