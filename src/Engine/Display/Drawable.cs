/*
 * Keeps a tree of display nodes, each owning one SimpleSprite GameObject that starts inactive.
 * Position, scale, rotation, tint, alpha, mask and frame state live in fields and are copied onto
 * the Unity transform and sprite by MatchToSprite, which DrawableUpdate runs on every node each
 * tick after stepping animation. Attaching a child parents its transform and passes down alpha,
 * masking, pause state and roll-over listeners. SetGraphicDef fetches graphics from GraphicFactory
 * and listens for their OnChange, so a finished load rebuilds the sequences or skeletal animation.
 * SortUpdate hands out descending global order numbers in reserved ranges; these feed z values and
 * hit testing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	public class Drawable : IAnimationActor
	{
        public static Drawable Root = null;
        /// <summary>
        /// OnGraphicChanged fires at the end of every GraphicDefChanged call, including nested
        /// calls and clearing to null. OnGraphicLoaded fires only when the current graphicDef is in
        /// the Loaded state.
        /// </summary>
        public event Action<Drawable> OnGraphicChanged;
        public event Action<Drawable> OnGraphicLoaded;
		public string GraphicName = string.Empty;

		protected GraphicDef graphicDef;
		/// <summary>
		/// Records whether graphicDef was already Loaded when last seen. The one-time switch to a
		/// sized graphic in GraphicDefChanged then runs only on the change to Loaded, not for a def
		/// that was loaded on assignment.
		/// </summary>
		private bool graphicWasLoaded;
		/// <summary>
		/// A value of -1 means no size was requested. Sized lookups and sized reloads need both
		/// dimensions to be other than -1.
		/// </summary>
		private int requestedWidth = -1;
        private int requestedHeight = -1;

		public static readonly Rect DefaultNineRect = new Rect(0.4f, 0.4f,0.6f,0.6f);
		
		/// <summary>
		/// GetText returns this rather than asking the sprite. After highlight formatting it holds
		/// the text with highlight markup already removed.
		/// </summary>
		private string lastSetText = string.Empty;
        /// <summary>
        /// Created lazily by the Events property.
        /// </summary>
        private DrawableEventDispatcher e;

        /// <summary>
        /// When false, SetAllChildRollListeners skips this node and its whole subtree, so no roll
        /// events are relayed from below it.
        /// </summary>
        public bool AllowRollOverPassthrough = true;
        private bool hasMouseRollListeners;
        /// <summary>
        /// The last node in this subtree the pointer entered. RollOut only fires for this node, so
        /// leaving a parent after entering its child does not end the roll-over.
        /// </summary>
        private Drawable rolledDrawable;
        private bool rolledOver;

        /// <summary>
        /// SetTint only replaces red, green and blue and keeps alpha. The Tint setter replaces all
        /// four channels.
        /// </summary>
        private Color tint = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		/// <summary>
		/// Multiplies the red, green and blue channels of this node and every descendant by the
		/// given color, going through the Tint setter so colorChanged is set. For example, (1, 0.5,
		/// 1) times (0.5, 0.5, 0.5) gives (0.5, 0.25, 0.5). UnmultTintRecursive with the same color
		/// divides the channels back to their starting values, up to float rounding.
		/// </summary>
		public void MultTintRecursive(Color tint)
		{
			Tint = new Color(Tint.r * tint.r, Tint.g * tint.g, Tint.b * tint.b);
			foreach (Drawable drawable in children)
				drawable.MultTintRecursive(tint);
		}

		public void UnmultTintRecursive(Color tint)
		{
			Tint = new Color(Tint.r / tint.r,Tint.g / tint.g,Tint.b / tint.b);
			foreach (Drawable drawable in children)
				drawable.UnmultTintRecursive(tint);
		}
		
		/// <summary>
		/// Maps bytes to the 0..1 range, so 255 gives 1.0 and 128 gives about 0.502. Nothing
		/// reaches the sprite until the next MatchToSprite reads colorChanged.
		/// </summary>
		public void SetTint(byte r, byte g, byte b)
        {
            tint.r = (float)r / 255.0f;
            tint.g = (float)g / 255.0f;
            tint.b = (float)b / 255.0f;
			
			colorChanged = true;
        }

        public void SetTint(Color col)
        {
            tint.r = col.r;
            tint.g = col.g;
            tint.b = col.b;

            colorChanged = true;
        }

        /// <summary>
        /// Dirty flags read and cleared by MatchToSprite. _parentAlpha is the combined alpha pushed
        /// down by the parent, and _localAlpha is this node's own value.
        /// </summary>
        protected bool colorChanged = false;
        protected bool alphaChanged = false;
        protected float _parentAlpha = 1.0f;
        protected float _localAlpha = 1.0f;

        private bool masked = false;
        private int maskLayer = 1;
        
        /// <summary>
        /// X, Y, ScaleX, ScaleY and Rotation set DirtyTransfrom only when their value changes, and
        /// MatchPosition clears it. DirtyFrame starts true so the first MatchToSprite pushes the
        /// initial frame.
        /// </summary>
        public bool DirtyTransfrom = false;
        public bool DirtyFrame = true;

        /// <summary>
        /// Degrees about the z axis, applied through Quaternion.Euler in MatchPosition.
        /// </summary>
        public float rotation = 0.0f;
        public float sX = 1.0f;
        public float sY = 1.0f;

        /// <summary>
        /// Coordinates grow downward. MatchPosition negates y for Unity, and the X and Y setters
        /// store whole numbers only.
        /// </summary>
        protected float x = 0;
        protected float y = 0; 
		
		/// <summary>
		/// mouseEnabled decides whether this node itself can be hit. mouseChildren decides whether
		/// the hit test descends into the children.
		/// </summary>
		private bool mouseEnabled = true;
		private bool mouseChildren = true;

		/// <summary>
		/// Free data a user of the drawable hangs on it (a CustomSortInfo for depth sorting). Not
		/// named UserData, which inside every Drawable would hide the CrusadersGame.User.UserData
		/// class.
		/// </summary>
		public object SortInfo;

        public float AdditionalSort = 0.0f;

        public static int SORTALL = 0;
        public static int SORTONE = 1;

        public int SortMode = SORTONE;

        /// <summary>
        /// Set only by UpdateChildRelationship and cleared only by ClearChildRelationship. Always
        /// change it through addChild or removeChild so the Unity transform stays in step.
        /// </summary>
        protected Drawable _parent = null;
		
        /// <summary>
        /// Mirrors the GameObject's active state. A child that is attached is activated or left
        /// inactive according to its own flag.
        /// </summary>
        private bool visible = true;

        /// <summary>
        /// List order matters for sorting. Children earlier in the list get higher global order
        /// numbers in SortUpdate, so later children win hit tests.
        /// </summary>
        protected List<Drawable> children = new List<Drawable>();

		public string name = string.Empty;

        protected bool playing = false;

		protected SimpleSprite sprite;

		protected SkeletalAnimationController skelAnim;

        protected int cds = 1; //Current Frame
		
		/// <summary>
		/// Frame count of the current sequence. When it is 0, SetFrame pins the frame to 0.
		/// DrawableUpdate only advances frames when it is greater than 1.
		/// </summary>
		protected int sequenceFrames = 1;

		protected int sequence = 0;

		/// <summary>
		/// Keeps the requested sequence before clamping, so a graphic that finishes loading later
		/// can apply it again. For example, a request for 3 while unloaded gives NumSequences 1 and
		/// sequence 0. After a load with 5 sequences, GraphicDefChanged forces SetSequence(3) and
		/// sequence becomes 3.
		/// </summary>
		protected int lastAttemptedSequence = 0;
		
		/// <summary>
		/// Children attached while this is set are paused too. Detaching a child resumes it.
		/// </summary>
		protected bool animPaused = false;

        protected float framerate = 30.0f;

        /// <summary>
        /// Seconds per frame. timeToUse holds the time gathered in DrawableUpdate that has not yet
        /// been spent on frame steps.
        /// </summary>
        protected float frameTime = 1.0f/30.0f;
        protected float timeToUse = 0;

        public bool StopAtEnd = false;
        
        /// <summary>
        /// The number of order slots this subtree occupies below its start number. It only grows,
        /// from 0 to 1 and then by doubling, and is never shrunk.
        /// </summary>
        protected int globalOrderRangeReserved = 0;
        protected int globalOrder = 0;

        private bool skelAnimNeedsGlobalOrderUpdate = false;
        protected bool anyChildNeedsGlobalOrderUpdate = false;
        /// <summary>
        /// Starts true so the first SortUpdate assigns numbers. currentGlobalOrder is the cursor
        /// SortUpdate moves downward while handing out slots.
        /// </summary>
        private bool needsGlobalOrderUpdate = true;
        private int currentGlobalOrder = 0;

        /// <summary>
        /// 65536 order steps map onto ZRange. For example, a child at order 900 under a parent at
        /// 1000 has local order -100, giving a z of -100/65536*100, about -0.153.
        /// </summary>
        public readonly static int MaxOrderRange = (1 << 16);

        public static float ZRange = 100.0f;
        	
		/// <summary>
		/// Every constructor calls CreateSprite first, because SetGraphicDef and GraphicDefChanged
		/// use sprite straight away.
		/// </summary>
		public Drawable()
		{
			CreateSprite();
		}
		
		public Drawable(GraphicDef graphicDef)
		{
			CreateSprite();
			SetGraphicDef(graphicDef);
		}
		
		public Drawable(int graphic_id)
        {
            GraphicDef g = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);
			CreateSprite();
			SetGraphicDef(g);
        }
        /// <summary>
        /// An empty name leaves the node without a graphic.
        /// </summary>
        public Drawable(string loadFromGraphic)
        {
            CreateSprite();
			if(loadFromGraphic != string.Empty)
			{
				LoadFromGraphicName(loadFromGraphic);
			}
        }

		/// <summary>
		/// The new GameObject is made inactive. It becomes active only when a parent attaches it,
		/// as far as its visible flag allows, or when Visible is set.
		/// </summary>
		public void CreateSprite()
		{
			GameObject go = new GameObject("SimpleSprite");

            sprite = go.AddComponent<SimpleSprite>();
            sprite.GameObj = go;

			ActivateGameObject(false);
		}

		public void SetGameObjectName(string name)
		{
			sprite.gameObject.name = name;
		}
		
		public string GetGameObjectName()
		{
			return sprite.gameObject.name;
		}
		
		public void ActivateGameObject(bool activate = true)
		{
            SetActiveRecursively(sprite.GameObj,activate);
		}

        /// <summary>
        /// Only the root is set. Unity treats every descendant of an inactive object as inactive in
        /// the hierarchy.
        /// </summary>
        public static void SetActiveRecursively(GameObject rootObject, bool active)
        {
            rootObject.SetActive(active);
        }
		
		/// <summary>
		/// The sized lookup is used only when both dimensions are given. A call such as (name, 64,
		/// -1) loads the default size, and because one value is -1 no sized reload follows.
		/// GraphicName is set here and not by LoadFromGraphicID.
		/// </summary>
		public void LoadFromGraphicName(string name, int width = -1, int height = -1)
		{
			GraphicName = name;

			GraphicDef g;

            if (width != -1 && height != -1)
                g = GraphicFactory.Instance.GetSizedGraphicDefByName(name, width, height);
            else
                g = GraphicFactory.Instance.GetGraphicDefByName(name);

			SetGraphicDef(g,width,height);
		}
		
		public void LoadFromGraphicID(int graphic_id, int width = -1, int height = -1)
		{
			GraphicDef g;

            if (width != -1 && height != -1)
                g = GraphicFactory.Instance.GetSizedGraphicDefByID(graphic_id, width, height);
            else
                g = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);

			SetGraphicDef(g,width,height);
		}

        /// <summary>
        /// Passes -1 for both dimensions, which clears any requested size. The reload calls inside
        /// GraphicDefChanged rely on this so they cannot resize again.
        /// </summary>
        public void SetGraphicDef(GraphicDef graphicDef)
		{
			SetGraphicDef(graphicDef,-1,-1);
		}

        public GraphicDef Graphic
        {
            get { return graphicDef; }
        }

        /// <summary>
        /// The requested size is stored even when the def is unchanged and the method returns
        /// early. On a change, the OnChange subscription and DrawableRefCount move from the old def
        /// to the new one. graphicWasLoaded is computed before GraphicDefChanged so an already
        /// loaded def is applied at once without a sized reload. A NotLoaded def is handed to the
        /// factory, and its later OnChange finishes the setup.
        /// </summary>
        public void SetGraphicDef(GraphicDef graphicDef, int requestedWidth, int requestedHeight)
        {
			this.requestedWidth = requestedWidth;
			this.requestedHeight = requestedHeight;
			
            if (this.graphicDef == graphicDef)
                return;

            if (this.graphicDef != null)
            {
                this.graphicDef.OnChange -= this.GraphicDefChanged;
                this.graphicDef.DrawableRefCount--;
            }

            this.graphicDef = graphicDef;

            if (graphicDef != null)
            {
                graphicDef.OnChange += this.GraphicDefChanged;
                graphicDef.DrawableRefCount++;

				graphicWasLoaded = (graphicDef.LoadStatus == GraphicDef.LoadState.Loaded);

                GraphicDefChanged(graphicDef);
                if (graphicDef.LoadStatus == GraphicDef.LoadState.NotLoaded)
                {
                    GraphicFactory.Instance.LoadGraphicDef(graphicDef);
                }
            }
            else
			{
                GraphicDefChanged(null);
				graphicWasLoaded = false;
			}
        }

        /// <summary>
        /// Runs both from SetGraphicDef and from the def's OnChange. It always clears the sprite
        /// sequences and skeletal pieces first. A Loaded def sets up either skeletal animation or
        /// flat sequences, then applies the last requested sequence again with force. A Failed def
        /// logs an error and, if a size was requested, falls back to the default-size def of the
        /// same ID.
        /// </summary>
        protected void GraphicDefChanged(GraphicDef def)
        {
            sprite.ClearSequences();
            if (HasSkelAnim)
                skelAnim.Clear();
            if (def != null)
            {
                if (def.LoadStatus == GraphicDef.LoadState.Loaded)
                {
					if(!graphicWasLoaded && requestedWidth != -1 && requestedHeight != -1)
					{
						// This happens only the first time the def reaches Loaded while a size is
						// requested. The nested SetGraphicDef resets the requested size to -1, so
						// it cannot repeat.
						GraphicDef rightSizedLoad = GraphicFactory.Instance.GetSizedGraphicDefByID(graphicDef.ID,requestedWidth,requestedHeight);
						
						SetGraphicDef(rightSizedLoad);
					}
					graphicWasLoaded = (def.LoadStatus == GraphicDef.LoadState.Loaded);
				
                    if(def.SkelAnim != null)
                    {
                        if(skelAnim == null)
                        {
                            // The controller is created once and reused by later graphics through
                            // Init. Its callbacks feed the order-update flags.
                            skelAnim = new SkeletalAnimationController(this);
                            skelAnim.OnNumPiecesChanged = SkelAnimNumPiecesChanged;
                            skelAnim.OnSortUpdateNeeded = SkelAnimSortNeeded;
                        }
                        skelAnim.Init(def.SkelAnim);
                    }
                    else
                    {
                        sprite.SetSequences(def.Sequences);
                        sprite.SetSequence(0, 0);
                    }

                    SetSequence(lastAttemptedSequence, 0, true);

                    sprite.gameObject.name = def.Name;
                }
                if (def.LoadStatus == GraphicDef.LoadState.Failed)
                {
                    Debug.LogError("Graphic Failed to Load: " + def.Name + "(" + def.ID + ") " + (!def.Size.Default ? "Sized " : "Default Size at ") + def.Size.Width + "x" + def.Size.Height + "   (Requested: " + requestedWidth + "x" + requestedHeight + ")");
					// The fallback goes through SetGraphicDef with no size, so a failure of the
					// default size does not trigger another fallback.
					if(requestedWidth != -1 && requestedHeight != -1)
					{
						GraphicDef defaultSizeLoad = GraphicFactory.Instance.GetSizedGraphicDefByID(graphicDef.ID,-1,-1);
						
						SetGraphicDef(defaultSizeLoad);
					}
                }
            }
            // Because nested SetGraphicDef calls also end here, listeners may be notified more
            // than once for a single load.
            if (OnGraphicChanged != null)
                OnGraphicChanged(this);
            if (OnGraphicLoaded != null && graphicDef != null && graphicDef.LoadStatus == GraphicDef.LoadState.Loaded)
                OnGraphicLoaded(this);
        }

		/// <summary>
		/// OnGraphicChanged is cleared before SetGraphicDef(null) so releasing the def does not
		/// notify listeners. The def is released before the sprite is destroyed because
		/// GraphicDefChanged still uses sprite.
		/// </summary>
		public void Destroy()
		{
            OnGraphicChanged = null;
            SetGraphicDef(null);
			sprite.DestroyGameObject();
			GameObject.Destroy(sprite);
			sprite = null;

            if (HasSkelAnim)
                skelAnim.Clear();
            skelAnim = null;
		}
		
		public void ClearSprite()
        {
            sprite.ClearSequences();
            if (HasSkelAnim)
                skelAnim.Clear();
        }
        public int NumTextLines
        {
            get
            {
                return sprite.NumTextLines;
            }
        }

        /// <summary>
        /// Extra text layers from the sprite become children. addChild ignores layers already
        /// parented here, so calling again does not attach them twice.
        /// </summary>
        public virtual void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1.0f)
        {
            lastSetText = text;
            sprite.SetText(text,font,align,spacing);

            foreach (Drawable textLayer in sprite.AdditionalTextLayers)
                addChild(textLayer);
        }

		/// <summary>
		/// Old override colors are cleared first so ranges from an earlier call do not remain. The
		/// highlight ranges are applied after SetText, so they index the text block that was laid
		/// out. UpdateVertexColors then pushes the colors to the mesh.
		/// </summary>
		public void SetTextWithHighlightFormating(string text, Color highlightColor, string font = "Verdana12", string align = "left", float spacing = 1.0f)
		{
			sprite.ClearOverrideColors();
			
			Utilities.Pair<string,List<Utilities.Pair<int,int>>> resultPair = Utilities.Utils.GetHighlightString(text);
			string textBlock = resultPair.First;
			List<Utilities.Pair<int,int>> highLightRanges = resultPair.Second;
			
			SetText(textBlock, font, align, spacing);

			foreach(Utilities.Pair<int,int> highLightRange in highLightRanges)
			{
				sprite.ChangeTextRangeColor(highLightRange.First,highLightRange.Second,highlightColor);
			}
			                     
			sprite.UpdateVertexColors();
		}

        public string GetText()
        {
            return lastSetText;
        }

        /// <summary>
        /// Adds the dispatcher component to the sprite's GameObject on first use. Roll-listener
        /// setup reads Events on every node it visits, so each of those nodes gets a dispatcher.
        /// </summary>
        public virtual DrawableEventDispatcher Events
		{
			get
			{
				if (null == e)
				{
					e = sprite.GameObj.AddComponent<DrawableEventDispatcher>();
					e.parentDrawable = this;
				}
					
                return e;
			}
		}
		
		/// <summary>
		/// Acts only when the value changes, so handlers are never subscribed twice. Children added
		/// or removed later are subscribed or unsubscribed in addChildUnsafe and removeChild.
		/// </summary>
		public void SetHasMouseRollListeners(bool hasListeners)
		{
			if(hasListeners != hasMouseRollListeners)
			{
				hasMouseRollListeners = hasListeners;
				SetAllChildRollListeners(this, hasListeners);
			}
		}
		
		private void SetAllChildRollListeners(Drawable d, bool add)
		{
            if (d.AllowRollOverPassthrough)
            {
				if(add)
				{
					d.Events.MouseEnter += RollOver;
					d.Events.MouseExit += RollOut;
				}
				else
				{
					d.Events.MouseEnter -= RollOver;
					d.Events.MouseExit -= RollOut;
				}
				foreach(Drawable child in d.children)
				{
					SetAllChildRollListeners(child, add);
				}
			}
		}
		
		/// <summary>
		/// Roll-over fires once for the whole subtree. Entering A and then its child B only moves
		/// rolledDrawable to B. Leaving A is then ignored, and roll-out fires only when B is left.
		/// </summary>
		private void RollOver(Drawable d)
		{
			rolledDrawable = d;
			if(!rolledOver)
			{
				rolledOver = true;
				Events.FireMouseRollOver();
			}
		}
		private void RollOut(Drawable d)
		{
			if(rolledOver && rolledDrawable == d)
			{
				rolledDrawable = null;
				rolledOver = false;
				Events.FireMouseRollOut();
			}
		}

        public Color Tint
        {
            get
            {
				return tint;
            }
            set {
				tint = value;
                colorChanged = true;
			}
        }

        /// <summary>
        /// The getter returns the product of the parent's and the local alpha. The setter passes
        /// this combined value to the skeletal animation and down to the children.
        /// </summary>
        public float Alpha
        {
            get
            {
                return _parentAlpha * _localAlpha;
            }
            set
            {
                _localAlpha = value;

                alphaChanged = true;
                if (skelAnim != null)
                    skelAnim.SetAlpha(Alpha);
                SetChildAlphas();
            }
        }

		/// <summary>
		/// Each child's _parentAlpha becomes this node's combined alpha, and the recursion then
		/// uses the child's product. For example, a root at 0.5 and a child with local 0.8 give the
		/// grandchild a _parentAlpha of 0.4.
		/// </summary>
		protected void SetChildAlphas()
		{
			foreach (Drawable child in children)
            {
                float val = Alpha;
                if (child._parentAlpha != val)
                {
                    child._parentAlpha = val;
                    child.alphaChanged = true;
                }

				child.SetChildAlphas();
			}
		}

        /// <summary>
        /// Masked and Cutout share the masked flag. Setting either one to false unmasks the node,
        /// and the getter also checks the sprite's current mode.
        /// </summary>
        public bool Masked
        {
            get
            {
                return (masked && sprite.GetMaskedMode() == SimpleSprite.MaskedMode.Masked);
            }
            set
            {
                masked = value;
                MaskSelfAndChildren(masked,maskLayer,SimpleSprite.MaskedMode.Masked);
            }
        }

        public bool Cutout
        {
            get
            {
                return (masked && sprite.GetMaskedMode() == SimpleSprite.MaskedMode.Cutout);
            }
            set
            {
                masked = value;
                MaskSelfAndChildren(masked, maskLayer, SimpleSprite.MaskedMode.Cutout);
            }
        }

        /// <summary>
        /// Applies the mask again with the current flag and whatever mode the sprite currently has.
        /// </summary>
        public int MaskLayer
        {
            get {
                return maskLayer;
            }
            set
            {
				maskLayer = value;
				
                MaskSelfAndChildren(masked,maskLayer, sprite.GetMaskedMode());
            }
        }
		
		/// <summary>
		/// Unlike masking, this goes down to every descendant without any condition.
		/// </summary>
		public void SetAsMask(int layer)
		{
			sprite.SetAsMask(layer);
			
			foreach (Drawable child in children)
            {
				child.SetAsMask(layer);
			}
		}

        public bool MaskLocked { get; set; }

        /// <summary>
        /// Children follow this node's mask only when they have no mask of their own and are not a
        /// mask, when they are masked on the same layer and mode, or when they are a mask on the
        /// same layer. Children masked on another layer keep theirs. A child's masked flag is left
        /// unchanged, so an inherited mask can be told apart from its own on detach.
        /// </summary>
        private void MaskSelfAndChildren(bool mask, int maskLayer, SimpleSprite.MaskedMode maskedMode)
        {
			bool parentMask = mask;
			int parentMaskLayer = maskLayer;
			this.maskLayer = maskLayer;
			
            if (mask)
            {
                sprite.SetMasked(maskLayer,maskedMode);    
            }
            else
            {
                sprite.Unmask();
            }
            foreach (Drawable child in children)
            {
				if((!child.masked && !child.GetSprite().IsMask) //Isn't masked, use our mask
				   || (child.masked && child.maskLayer == parentMaskLayer && child.GetSprite().GetMaskedMode() == maskedMode)
				   || (child.GetSprite().IsMask && child.maskLayer == parentMaskLayer))	//Is singly masked on this layer
                    child.MaskSelfAndChildren(parentMask, maskLayer, maskedMode);
            }

            if (HasSkelAnim)
                skelAnim.SetMask(parentMask, maskLayer, maskedMode);
        }

        public void SetLayer(int layer)
        {
            sprite.SetLayer(layer);
            if (skelAnim != null)
                skelAnim.SetLayer(layer);
        }

        public float ScaleX
        {
            get
            {
				return sX;
            }
            set
            {
                if (sX != value)
                    DirtyTransfrom = true;
                sX = value;
            }
        }
        public float ScaleY
        {
            get
            {
				return sY;
            }
            set
            {
                if (sY != value)
                    DirtyTransfrom = true;
                sY = value;
            }
        }
        
        public float TextAreaWidth
        {
            get
            {
				return sprite.TextAreaWidth;
            }
            set
            {
                sprite.TextAreaWidth = value;
            }
        }

        public float TextAreaHeight
        {
            get
            {
				return sprite.TextAreaHeight;
            }
            set
            {
                sprite.TextAreaHeight = value;
            }
        }
        
        public float TextWidth
        {
            get
            {
                return sprite.TextDimensions.x * ScaleX;
            }
        }

        public float TextHeight
        {
            get
            {
                return sprite.TextDimensions.y * ScaleY;
            }
        }

        /// <summary>
        /// The getter measures getRect, which includes children and scale. The setter only resizes
        /// this node's sprite, so reading the value back can differ when children extend the rect
        /// or the scale is not 1.
        /// </summary>
        public float Width
        {
            get
            {
                return getRect().width;
            }
            set
            {
                sprite.Width = value;
                DirtyFrame = true;
            }
        }

        public float Height
        {
            get
            {
                return getRect().height;
            }
            set
            {
                sprite.Height = value;
                DirtyFrame = true;
            }
        }

        public Rect NineRect
        {
            get
            {
                return sprite.NineRect;
            }    
            set {
                sprite.NineRect = value;
            }
        }

        public bool MouseEnabled
        {
            get
            {
                return mouseEnabled;
            }
            set
            {
                mouseEnabled = value;
            }
        }

        public bool MouseChildren
        {
            get
            {
                return mouseChildren;
            }
            set
            {
                mouseChildren = value;
            }
        }

        public float Rotation
        {
            get {
                return rotation;
            }
            set
            {
                if (rotation != value)
                    DirtyTransfrom = true;
                rotation = value;              
            }
        }

        /// <summary>
        /// Each node offsets its sprite rect by the positions gathered from its ancestors, skips
        /// zero-width rects and adds its children's rects. It then scales the whole list by its own
        /// scale, so nested scales multiply. For example, for a top node with scale 2, a child at x
        /// 10 with a 20-wide rect gives x 20 and width 40.
        /// </summary>
        public List<Rect> ChildRects(Vector2 parentXY, bool first = false)
        {
            List<Rect> ret = new List<Rect>();
            Rect mine = sprite.GetRect();
            // The top node's own offset is left out of its own rect too, so getRect is in this
            // node's frame like its children's rects and ScreenRect maps it through this node.
            Vector2 accumulated = first ? parentXY : new Vector2(parentXY.x + x,parentXY.y + y);
            mine.x += accumulated.x;
            mine.y += accumulated.y; 
            if(mine.width != 0)
            ret.Add(mine);
            
            if(first)
            {
                accumulated.x = parentXY.x;
                accumulated.y = parentXY.y;
            }
            
            for (int i = 0; i < children.Count; i++)
            {
                ret.AddRange(children[i].ChildRects(accumulated));
            }

            for (int i = 0; i < ret.Count; i++)
            {
                Rect r = ret[i];
                r.x *= ScaleX;
                r.y *= ScaleY;
                r.width *= ScaleX;
                r.height *= ScaleY;
                ret[i] = r;
            }
            
            return ret;
        }

		/// <summary>
		/// Starts from the first rect with positive width and merges in the others. Merging that
		/// first rect with itself changes nothing. With no positive-width rect the result is an
		/// empty Rect at the origin.
		/// </summary>
		public Rect getRect()
		{
            List<Rect> drawableRects = ChildRects(new Vector2(0, 0), true);
            Rect r = new Rect();

            r = new Rect();
            for (int i = 0; i < drawableRects.Count; i++)
            {
                Rect rn = drawableRects[i];
                if (rn.width > 0)
                {
                    r = drawableRects[i];
                    break;
                }
            }
            
            for (int i = 1; i < drawableRects.Count; i++)
            {
                if(drawableRects[i].width > 0)
                    r = mergeRect(r, drawableRects[i]);
            }

            return r;
		}

        // Gets all child sprite rects, transforming them by a 4x4 matrix
        public List<Rect> ChildBoundRects(Matrix4x4 m)
        {
            List<Rect> ret = new List<Rect>();
            
            // Add this sprite rect
            if (HasSkelAnim)
            {
                ret.AddRange(skelAnim.ChildBoundRects(m));
            }
            else if (sprite.IsRendererEnabled)
            {
                Rect spriteRect = Utilities.Utils.TransformRect(sprite.VerticesRect, m);
                ret.Add(spriteRect);
            }
            // Add all child sprite rects
            foreach (Drawable child in children)
            {
                if (child.Visible)
                {
                    Matrix4x4 childMatrix = m * Utilities.Utils.MatrixFromLocalTransform(child.GetSprite().transform);
                    ret.AddRange(child.ChildBoundRects(childMatrix));
                }
            }
            
            return ret;
        }

        // NOT the same as getRect()... only rectangle bounding hull based on child sprites
        public Rect getBounds(bool includeThisTransform = false)
        {   
            // Rects with zero width or height are left out of the union. The result flips y back
            // to downward coordinates. For example, a merged span from y -30 to -10 comes back as
            // y 10 with height 20.
            Matrix4x4 m = includeThisTransform ? Utilities.Utils.MatrixFromLocalTransform(sprite.transform) : Matrix4x4.identity;
            Rect mergedRect = new Rect();

            List<Rect> childRects = ChildBoundRects(m);
            foreach (Rect childRect in childRects)
            {
                if (childRect.width > 0 && childRect.height > 0)
                {
                    mergedRect = mergeRect(mergedRect, childRect);
                }
            }

            return new Rect(mergedRect.x, -mergedRect.yMax, mergedRect.width, mergedRect.height);
        }

        /// <summary>
        /// A rect with zero width or height counts as empty, and the other rect is returned. For
        /// example, (0, 0, 10, 10) and (5, -5, 10, 10) merge to (0, -5, 15, 15).
        /// </summary>
        public Rect mergeRect(Rect r1, Rect r2)
        {
            if (r1.width == 0 || r1.height == 0) return r2;
            if (r2.width == 0 || r2.height == 0) return r1;
            float nx = Math.Min(r1.x, r2.x);
            float ny = Math.Min(r1.y, r2.y);
            Rect ret = new Rect(nx, ny,
                Math.Max(r1.width + r1.x, r2.width + r2.x) - nx,
                Math.Max(r1.height + r1.y, r2.height + r2.y) - ny);
            return ret;
        }

        /// <summary>
        /// The cast truncates toward zero, so 3.7 gives 3 and -3.7 gives -3. The dirty check
        /// compares against the value before truncation.
        /// </summary>
        public float X
        {
            get {
                return x;
            }
            set
            {
                if (x != value)
                    DirtyTransfrom = true;
                x = (int)value;
            }
        }

        public float Y
        {
            get
            {
                return y;
            }
            set {
                if (y != value)
                    DirtyTransfrom = true;
                y = (int)value;                
            }
        }

        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                visible = value;
                ActivateGameObject(visible);
            }
        }

        public bool HasParent
        {
            get
            {
                return Parent != null;
            }
        }

        /// <summary>
        /// Setting a new parent detaches the node from the old one first. Setting null only
        /// detaches, and setting the current parent changes nothing.
        /// </summary>
        public Drawable Parent
        {
            set
            {
                if (value != _parent && _parent != null)
                    _parent.removeChild(this);
                if (value != null)
                    value.addChild(this);
            }
            get
            {
                return _parent;
            }
        }
		
		/// <summary>
		/// This is the live list. Changing it directly skips the bookkeeping that addChild and
		/// removeChild do for transforms, listeners and order.
		/// </summary>
		public List<Drawable> GetAllChildren()
		{
			return children;
		}

        public Drawable getChildAt(int index)
        {
            return children[index];
        }

        public int getChildIndex(Drawable child)
        {
            return children.IndexOf(child);
        }

        /// <summary>
        /// The index applies to the list after removal. For example, with [A, B, C], moving A to 2
        /// gives [B, C, A]. A node that is not a child here is simply added at that index. Removal
        /// runs the full detach, so the child is briefly deactivated and its animation resumed.
        /// </summary>
        public void setChildIndex(Drawable child, int index)
        {
            if (child == null)
                return;

            removeChild(child);
            addChildAt(child, index);
        }

        public virtual void addChild(Drawable child)
        {
            if (child != null && child._parent != this)
            {
                addChildUnsafe(child);
            }
        }

        public virtual void addChildAt(Drawable child, int index)
        {
            if (child == null)
                return;
            if (child._parent != this)
            {
                addChildUnsafe(child, index);
            }
            else
            {
                setChildIndex(child, index);
            }
        }

        /// <summary>
        /// An index of -1 means append. The child is taken from its old parent before insertion, so
        /// it is never listed under two parents.
        /// </summary>
        private void addChildUnsafe(Drawable child, int index = -1)
        {
            if (child._parent != null)
                child._parent.removeChild(child);

            if (index != -1)
                children.Insert(index,child);
            else
                children.Add(child);

            if (hasMouseRollListeners)
                SetAllChildRollListeners(child, true);

            UpdateChildRelationship(child);
        }

        /// <summary>
        /// The order of these steps matters. Setting Unity's transform parent keeps the world
        /// position, so MatchToSprite follows to write the local position from the fields. Alpha is
        /// pushed to all children again. The child inherits masking and pausing, and the order
        /// update is flagged.
        /// </summary>
        public void UpdateChildRelationship(Drawable child)
        {
            child._parent = this;
            child.sprite.gameObject.transform.parent = sprite.gameObject.transform;
            child.ActivateGameObject(child.visible);
            SetChildAlphas();
            child.MatchToSprite();
			
            if (sprite.IsMasked)
                child.MaskSelfAndChildren(true, maskLayer,sprite.GetMaskedMode());
			
			if (animPaused)
            	child.PauseAnimation();

            SetNeedsGlobalOrderUpdate();
        }

        /// <summary>
        /// Indices out of range are ignored.
        /// </summary>
        public virtual void removeChildAt(int index)
        {
            if (children.Count > index && index >= 0)
            {
                removeChild(children[index]);
            }
        }

        public virtual void removeChild(Drawable child)
        {
            if (child != null && child._parent == this)
            {
                children.Remove(child);

                if (hasMouseRollListeners)
                    SetAllChildRollListeners(child, false);

                ClearChildRelationship(child);
            }
        }

        public bool RemoveFromParent()
        {
            if (Parent != null)
            {
                Parent.removeChild(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flags an order update, detaches the transform and deactivates the child. It also clears
        /// the child's pause, including one the child set itself. A mask on the sprite that does
        /// not come from the child's own flag is removed, and the parent link is cleared last.
        /// </summary>
        public void ClearChildRelationship(Drawable child)
        {
            this.SetNeedsGlobalOrderUpdate();
            child.sprite.gameObject.transform.parent = null;
            child.ActivateGameObject(false);
            child.ResumeAnimation();
            if (child.sprite.IsMasked && !child.Masked && !child.Cutout)
                child.sprite.Unmask();
            child._parent = null;
        }

        /// <summary>
        /// Checks direct children only.
        /// </summary>
        public bool contains(Drawable child)
        {
            return child._parent == this;
        }

        public int NumChildren
        {
            get
            {
                return children.Count;
            }
        }

        public void RemoveAllChildren()
        {
            // Always removes index 0, since each removal shortens the list.
            while (children.Count > 0)
            {
                removeChild(children[0]);
            }
        }

        /// <summary>
        /// Counts all descendants, not the node itself. For example, two children that each have
        /// one child give 4.
        /// </summary>
        public int CountChildren()
        {
            int c = 0;
            for (int i = 0; i < children.Count; i++)
            {
                c += 1 + children[i].CountChildren();
            }

            return c;
        }

        /// <summary>
        /// Returns the hit with the smallest global order, or null when nothing is hit. SortUpdate
        /// gives children lower numbers than their parent and later siblings lower numbers than
        /// earlier ones, so those win.
        /// </summary>
        public Drawable GetTopDrawableUnderCoord(int x, int y)
        {
            List<Drawable> list = GetAllDrawablesUnderCoord(x, y);
            Drawable ret = null;
            if (list.Count > 0)
                ret = list[0];
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].globalOrder < ret.globalOrder)
                    ret = list[i];
            }
            if (ret != null)
                return ret;
            return ret;
        }
		
        private Rect? additionalMouseRect = null;
		/// <summary>
		/// Only a change between set and unset flags an order update, because SortUpdate reserves a
		/// slot for a node that has a mouse rect.
		/// </summary>
		public Rect? AdditionalMouseRect
		{
			set
			{
				bool wasSet = additionalMouseRect.HasValue;
				additionalMouseRect = value;
				bool nowSet = value.HasValue;
				
				if(wasSet != nowSet)
				{
					SetNeedsGlobalOrderUpdate();
				}
			}
			get
			{
				return additionalMouseRect;
			}
		}

		/// <summary>
		/// The rect is in local coordinates with y growing downward. Its corners are negated in y,
		/// and the far corner is extended by 1 to include the edge. Both corners go through the
		/// sprite transform and are rebuilt with min and abs, so flips do not give negative sizes.
		/// For example, (0, 0, 10, 10) uses the local corners (0, 0) and (11, -11).
		/// </summary>
		protected bool TransformedRectContains(int x, int y, Rect r)
		{
			//Transform the Rect's corners
			Vector3 minCorner = new Vector3(r.xMin, -r.yMin, 0);
            Vector3 maxCorner = new Vector3(r.xMax + 1, -(r.yMax + 1), 0);
			
			minCorner = this.GetSprite().transform.TransformPoint(minCorner);
			maxCorner = this.GetSprite().transform.TransformPoint(maxCorner);
	
			//Rebuild the screen space rectangle
			Rect sr = new Rect(Math.Min(minCorner.x, maxCorner.x), Math.Min(minCorner.y, maxCorner.y),
				Math.Abs(maxCorner.x - minCorner.x), Math.Abs(maxCorner.y - minCorner.y));
			
			bool contains = sr.Contains(new Vector2(x,y));
			
			return contains;
			
		}

        /// <summary>
        /// Children are tested before the node itself. The order of the list does not matter,
        /// because GetTopDrawableUnderCoord picks by global order.
        /// </summary>
        public List<Drawable> GetAllDrawablesUnderCoord(int x, int y)
        {
            List<Drawable> list = new List<Drawable>();
            // A hidden subtree is off screen, extra mouse rects included.
            if (!sprite.gameObject.activeInHierarchy)
                return list;

            if (mouseChildren)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    list.AddRange(children[i].GetAllDrawablesUnderCoord(x, y));
                }
            }

            if (mouseEnabled)
            {
                //prior to global order, do a last ditch hittest for skeletal animation
                if (HasSkelAnim)
                {
                    List<Drawable> skelAnimHits = skelAnim.GetAllDrawablesUnderCoord(x, y);
                    if (skelAnimHits.Count > 0)
                        list.Add(this);
                }

				bool mouseCheck = false;
				
				if(sprite.IsRendererEnabled && sprite.InRect(x, y))
					mouseCheck = true;
				
				if(AdditionalMouseRect != null)
				{
					if(TransformedRectContains(x,y, (Rect)AdditionalMouseRect))
						mouseCheck = true;
				}
				
				if(mouseCheck)
					list.Add(this);
            }

            return list;
        }

        /// <summary>
        /// Converts a screen y measured from the top into Unity's upward world y using
        /// ScreenHeight, then negates the local result back to downward coordinates. For example,
        /// with a height of 768, screen (100, 68) becomes world (100, 700).
        /// </summary>
        public Engine.Utilities.VectorD GlobalToLocal(Engine.Utilities.VectorD g)
        {
            Vector3 localPos = sprite.transform.InverseTransformPoint(new Vector3((float)g.x, (float)(Engine.Core.GameSettings.ScreenHeight - g.y), 0.0f));
            return new Engine.Utilities.VectorD(localPos.x, -localPos.y);
        }

        /// <summary>
        /// Does the reverse of GlobalToLocal. It maps a local point with downward y to screen
        /// coordinates measured from the top.
        /// </summary>
        public Engine.Utilities.VectorD LocalToGlobal(Engine.Utilities.VectorD l)
        {
            Vector3 globalPos = sprite.transform.TransformPoint(new Vector3((float)l.x, (float)-l.y, 0.0f));
            return new Engine.Utilities.VectorD(globalPos.x, Engine.Core.GameSettings.ScreenHeight - globalPos.y);
        }

        public int ScreenX
        {
            get
            {
                return (int)LocalToGlobal(new Engine.Utilities.VectorD(0,0)).x;
            }
        }

        public int ScreenY
        {
            get
            {
                return (int)LocalToGlobal(new Engine.Utilities.VectorD(0, 0)).y;
            }
        }

        /// <summary>
        /// Only the corner is mapped to the screen. Width and height are kept from getRect as they
        /// are.
        /// </summary>
        public Rect ScreenRect
        {
            get {
                Rect nr = getRect();
                Engine.Utilities.VectorD nr_loc = LocalToGlobal(new Engine.Utilities.VectorD(nr.x, nr.y));
                nr.x = (float)nr_loc.x;
                nr.y = (float)nr_loc.y;
                return nr;
            }
        }

        public Rect ScreenBounds
        {
            get {
                return LocalRectToGlobal(getBounds());
            }
        }

        /// <summary>
        /// Maps all four corners and takes their bounding box, so rotation can make the result
        /// larger than the input.
        /// </summary>
        public Rect LocalRectToGlobal(Rect r)
        {
            Engine.Utilities.VectorD ul_l = LocalToGlobal(new Engine.Utilities.VectorD(r.xMin, r.yMin));
            Engine.Utilities.VectorD ur_l = LocalToGlobal(new Engine.Utilities.VectorD(r.xMax, r.yMin));
            Engine.Utilities.VectorD dl_l = LocalToGlobal(new Engine.Utilities.VectorD(r.xMin, r.yMax));
            Engine.Utilities.VectorD dr_l = LocalToGlobal(new Engine.Utilities.VectorD(r.xMax, r.yMax));
            Engine.Utilities.VectorD min = new Engine.Utilities.VectorD(Math.Min(ul_l.x, Math.Min(ur_l.x, Math.Min(dl_l.x, dr_l.x))), Math.Min(ul_l.y, Math.Min(ur_l.y, Math.Min(dl_l.y, dr_l.y))));
            Engine.Utilities.VectorD max = new Engine.Utilities.VectorD(Math.Max(ul_l.x, Math.Max(ur_l.x, Math.Max(dl_l.x, dr_l.x))), Math.Max(ul_l.y, Math.Max(ur_l.y, Math.Max(dl_l.y, dr_l.y))));
            return new Rect((float)min.x, (float)min.y, (float)(max.x - min.x), (float)(max.y - min.y));
        }


        public bool isPlaying()
        {
            return playing;
        }

        public void play()
        {
            playing = true;
        }

        public void stop()
        {
            playing = false;
        }

        /// <summary>
        /// The frame is wrapped into range by SetFrame.
        /// </summary>
        public void gotoAndPlay(int frame)
        {
			SetFrame(frame);
            playing = true;
        }
        public void gotoAndStop(int frame)
        {
			SetFrame(frame);
			
            playing = false;
        }
		
		public Drawable childByName(string name)
		{
			for(int i = 0; i < children.Count;i++)
			{
				if(children[i].name == name)
					return children[i];
			}
			return null;
		}
        public SimpleSprite GetSprite()
        {
            return sprite;
        }

        public SkeletalAnimationController GetSkelAnim()
        {
            return skelAnim;
        }

        public bool HasSkelAnim
        {
            get
            {
                return skelAnim != null && skelAnim.Active;
            }
        }

        public int CurrentFrame
        {
            get
            {
                return cds;
            }
        }
        public int TotalFrames
        {
            get {
                return sequenceFrames;
            }
        }

        public int GetSequence()
        {
            return sequence;
        }

        /// <summary>
        /// Negative requests become 0. Nothing happens when the sprite is missing or destroyed, or
        /// when the request matches the last one unless force is set. The sequence is clamped to
        /// the available count, while lastAttemptedSequence keeps the unclamped value.
        /// </summary>
        public void SetSequence(int s, int frame = 0, bool force = false)
        {
            s = Math.Max(0, s);
            if (!sprite) return;
            
            if (s != lastAttemptedSequence || force)
            {
                lastAttemptedSequence = s;
                s = Math.Min(NumSequences() - 1, s);
                sequence = s;
                if (HasSkelAnim)
                    skelAnim.InitSequence(s, frame);

                sequenceFrames = GetSequenceLength(s);
                // Clamped to at least 0 before SetFrame wraps it. For example, with 1 frame the
                // result is cds 0.
                cds = Math.Max(0, Math.Min(sequenceFrames, frame));
                DirtyFrame = true;
                SetFrame(cds);
            }
        }

        /// <summary>
        /// Clamps the index into range. Skeletal animation is preferred, and 0 is returned when
        /// there is no sprite.
        /// </summary>
        public int GetSequenceLength(int s)
        {
            s = Math.Max(0, Math.Min(NumSequences() - 1, s));

            if (HasSkelAnim)
                return skelAnim.GetSequenceLength(s);

            if (sprite == null)
                return 0;

            return sprite.GetSequenceLength(s);
        }

        /// <summary>
        /// Returns 1 while nothing is loaded, so clamping in SetSequence yields sequence 0.
        /// </summary>
        public int NumSequences()
        {
            if (HasSkelAnim)
                return skelAnim.NumSequences;

            if (!sprite || !sprite.Loaded)
                return 1;

            return sprite.NumSequences();
        }

        /// <summary>
        /// Wraps any f from -n upward into 0..n-1, where n is sequenceFrames. For example, with 4
        /// frames, 4 becomes 0 and -1 becomes 3.
        /// </summary>
        protected void SetFrame(int f, bool finalUpdate = true)
        {
            if (sequenceFrames == 0)
            {
                cds = 0;
                return;
            }
            f = (f + sequenceFrames) % sequenceFrames;
            cds = f;

            DirtyFrame = true;
        }

        public void PauseAnimation()
        {
            animPaused = true;
            for (int i = 0; i < children.Count; i++)
            {
                children[i].PauseAnimation();
            }
        }

        public bool IsAnimPaused()
        {
            return animPaused;
        }
        
        public void ResumeAnimation()
        {
            animPaused = false;
            for (int i = 0; i < children.Count; i++)
            {
                children[i].ResumeAnimation();
            }
        }

        /// <summary>
        /// The time already gathered is dropped so the new rate starts fresh.
        /// </summary>
        public void SetFramerate(float targetFPS = 30.0f)
        {
            framerate = targetFPS;
            timeToUse = 0;
            frameTime = 1.0f / targetFPS;
        }
        
        public int GlobalOrderRangeReserved 
        {
            get { return globalOrderRangeReserved; }
        }

        public void SetGlobalOrder(int globalOrder)
        {
            this.globalOrder = globalOrder;
        }
        /// <summary>
        /// Marking the parent's flag walks the AnyChild flag up toward the root, so the next
        /// SortUpdate from the top reaches this node.
        /// </summary>
        public void SetNeedsGlobalOrderUpdate()
        {
            needsGlobalOrderUpdate = true;
            if(HasParent)
                _parent.AnyChildNeedsGlobalOrderUpdate = true;
        }

        /// <summary>
        /// A change in the number of pieces changes how many slots this node needs, so the whole
        /// node is flagged.
        /// </summary>
        private void SkelAnimNumPiecesChanged()
        {
            skelAnimNeedsGlobalOrderUpdate = true;
            SetNeedsGlobalOrderUpdate();
        }

        /// <summary>
        /// Only the skeleton's own numbers are assigned again. The node's slots stay as they are.
        /// </summary>
        private void SkelAnimSortNeeded()
        {
            skelAnimNeedsGlobalOrderUpdate = true;
            if (HasParent)
                _parent.AnyChildNeedsGlobalOrderUpdate = true;
        }

        public bool AnyChildNeedsGlobalOrderUpdate
        {
            get { return anyChildNeedsGlobalOrderUpdate; }
            // Propagates upward only on a change to true, so the climb stops at the first ancestor
            // that is already flagged.
            set
            {
                if (anyChildNeedsGlobalOrderUpdate != value)
                {
                    anyChildNeedsGlobalOrderUpdate = value;
                    if (anyChildNeedsGlobalOrderUpdate && HasParent)
                        _parent.AnyChildNeedsGlobalOrderUpdate = true;
                }
            }
        }

        /// <summary>
        /// The node takes the start number, and one slot more if it renders or has a mouse rect.
        /// The skeleton takes its range, and then children get successive blocks below. If the used
        /// span exceeds the reserved range, the range doubles until it fits and true is returned.
        /// For example, start 1000 with a rendering sprite and two children reserving 2 each ends
        /// the cursor at 995, so the range grows 0, 1, 2, 4, 8.
        /// </summary>
        public bool SortUpdate(int globalOrderStart)
        {
            bool reallocationRequired = false;
            
            currentGlobalOrder = globalOrderStart;
            SetGlobalOrder(currentGlobalOrder);
            if(sprite.IsRendererEnabled || AdditionalMouseRect != null)
                currentGlobalOrder--;
            
            if (HasSkelAnim)
            {
                if(skelAnimNeedsGlobalOrderUpdate || needsGlobalOrderUpdate)
                    skelAnim.AssignGlobalOrderValues(currentGlobalOrder);
                currentGlobalOrder -= skelAnim.RequiredGlobalOrderRange;
            }

            // With nothing dirty, children are skipped and the previously reserved range stays as
            // it is.
            if (anyChildNeedsGlobalOrderUpdate || needsGlobalOrderUpdate)
            {
                LoopChildrenForGlobalOrderAssignment();

                //allocate more space if we need it
                while (currentGlobalOrder < (globalOrderStart - globalOrderRangeReserved))
                {
                    if (globalOrderRangeReserved == 0)
                    {
                        globalOrderRangeReserved = 1;
                        reallocationRequired = true;
                    }
                    else
                    {
                        globalOrderRangeReserved *= 2;
                        reallocationRequired = true;
                    }
                }
            }
        
            needsGlobalOrderUpdate = false;
            skelAnimNeedsGlobalOrderUpdate = false;
            anyChildNeedsGlobalOrderUpdate = false;

            return reallocationRequired;
        }

        /// <summary>
        /// The base version walks the children in list order. Overrides can change how the blocks
        /// are handed out.
        /// </summary>
        protected virtual void LoopChildrenForGlobalOrderAssignment()
        {
            for (int i = 0; i < children.Count; i++)
                UpdateChildZAssignment(children[i]);
        }

        /// <summary>
        /// When a child's range grows, this node's flag is set, and every later sibling in the same
        /// pass is then forced to reassign its numbers because its start has moved. The flag is
        /// cleared at the end of SortUpdate.
        /// </summary>
        protected void UpdateChildZAssignment(Drawable child)
        {
            if (needsGlobalOrderUpdate)
                child.needsGlobalOrderUpdate = true;
            if(child.SortUpdate(currentGlobalOrder))
                needsGlobalOrderUpdate = true;
            currentGlobalOrder -= child.GlobalOrderRangeReserved;
        }

        /// <summary>
        /// Steps one frame for each full frameTime gathered. For example, with frameTime 0.05 and
        /// 0.12 elapsed, it advances two frames and keeps 0.02. MatchToSprite and the children's
        /// updates run every tick, even when this node is stopped or paused.
        /// </summary>
        public void DrawableUpdate(float timeElapsed)
        {
            // Do update
            if (playing && !animPaused && sequenceFrames > 1)
            {
                timeToUse += timeElapsed;

                bool needsUpdate = timeToUse > frameTime;

                while (needsUpdate)
                {
                    timeToUse -= frameTime;
                    needsUpdate = timeToUse > frameTime;

                    //for animation handling - manual end (stop at last frame) or loop
                    if (StopAtEnd && cds == (TotalFrames - 1))
                    {
                        stop();
                        timeToUse -= (float)Math.Floor(timeToUse/frameTime) * frameTime;

                        if (AnimationCompleted != null)
                            AnimationCompleted(this);
                        break;
                    }
                    SetFrame(cds + 1);
                }
            }
            
            MatchToSprite();

            for (int i = 0; i < children.Count; i++)
            {
                children[i].DrawableUpdate(timeElapsed);
            }
        }

        public float GetLocalZValue()
        {
            // Computed as a long before dividing by MaxOrderRange, giving z relative to the
            // parent.
            long localOrder = globalOrder;
            if (HasParent)
                localOrder = globalOrder - _parent.globalOrder;
            return (float)localOrder/(float)MaxOrderRange * ZRange;
        }

        
        /// <summary>
        /// Writes the position, z, scale and rotation every call, whatever the state of
        /// DirtyTransfrom.
        /// </summary>
        public void MatchPosition()
		{
            Transform t = sprite.gameObject.transform;
            Vector3 pos = t.localPosition;
			
            pos.x = x;
            pos.y = -y;

            pos.z = GetLocalZValue();
            t.localPosition = pos;

            Vector3 scale = t.localScale;
            scale.x = sX;
            scale.y = sY;
			
            t.localScale = scale;

            t.localRotation = Quaternion.Euler(new Vector3(0, 0, rotation));
            DirtyTransfrom = false;
        }

        public void MatchToSprite()
        {
            MatchPosition();

            // A frame change is pushed only when DirtyFrame is set. The flat sprite gets its
            // sequence first and then the frame within it.
            if (DirtyFrame)
            {
                if (HasSkelAnim)
                {
                    skelAnim.SetFrame(cds);
                }
                else
                {
                    sprite.SetSequence(sequence, 0);
                    sprite.SetFrame(cds);
                }
                DirtyFrame = false;
            }
            if (colorChanged)
            {
                sprite.Tint = Tint;
                colorChanged = false;
            }
            if (alphaChanged)
            {
                sprite.Alpha = Alpha;
                alphaChanged = false;
            }

        }

        /// <summary>
        /// Syncs the whole subtree without stepping any animation.
        /// </summary>
        public void MatchToSpriteWithChildren()
        {
            MatchToSprite();

            for (int i = 0; i < children.Count; i++)
            {
                children[i].MatchToSpriteWithChildren();
            }
        }

        /// <summary>
        /// Ancestors are matched first, from the root down, so this node's world transform is
        /// current when read mid-frame. Siblings and children are not touched.
        /// </summary>
        public void ForceUnityMatrixUpdate()
        {
            if (Parent != null)
                Parent.ForceUnityMatrixUpdate();
            MatchPosition();
        }

        bool customMeshMode = false;

        UnityEngine.Vector3[] customVertices;
        UnityEngine.Vector2[] customUVs;
        UnityEngine.Color[] customColors;
        int[] customIndices;

        int nextVIndex = 0;
        int nextTIndex = 0;

        /// <summary>
        /// Ignored if a mesh is already being built. The sprite sizes the arrays, and
        /// DoneCustomMesh succeeds only after every vertex and index slot is filled.
        /// </summary>
        public void StartCustomMesh(int numVerts, int numTris)
        {
            if (customMeshMode) return;
            customMeshMode = true;
            sprite.SizeForCustomMesh(numVerts, numTris, out customVertices, out customUVs, out customColors, out customIndices);

            nextTIndex = 0;
            nextVIndex = 0;
        }

        /// <summary>
        /// Returns false and stays in custom mode while any slot is still unfilled. On success it
        /// refreshes the sprite mesh.
        /// </summary>
        public bool DoneCustomMesh()
        {
            if (customMeshMode)
            {
                if (nextVIndex != customVertices.Length) return false;
                if (nextTIndex != customIndices.Length) return false;
                sprite.RefreshMesh();
                customMeshMode = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// UVs are zero and the color is the current tint, alpha included. Returns false when
        /// custom mode has not started or all vertices are written.
        /// </summary>
        public bool Vertex(float x, float y)
        {
            if (!customMeshMode) return false;
            if (nextVIndex >= customVertices.Length) return false;

            customVertices[nextVIndex].x = x;
            customVertices[nextVIndex].y = y;
            customVertices[nextVIndex].z = 0;
            customUVs[nextVIndex].x = 0;
            customUVs[nextVIndex].y = 0;
            customColors[nextVIndex].r = this.tint.r;
            customColors[nextVIndex].g = this.tint.g;
            customColors[nextVIndex].b = this.tint.b;
            customColors[nextVIndex].a = this.tint.a;

            nextVIndex++;

            return true;
        }

        /// <summary>
        /// Indices refer to vertices in the order Vertex added them.
        /// </summary>
        public bool Triangle(int v1, int v2, int v3)
        {
            if (!customMeshMode) return false;
            if (nextTIndex >= customIndices.Length) return false;

            customIndices[nextTIndex] = v1;
            customIndices[nextTIndex + 1] = v2;
            customIndices[nextTIndex + 2] = v3;
            nextTIndex += 3;

            return true;
        }

        /// <summary>
        /// Raised by DrawableUpdate when StopAtEnd halts playback on the last frame.
        /// </summary>
        public Action<Drawable> AnimationCompleted;
    }
}
