/*
 * Builds and animates the loot display pieces. ChestCardBG layers a card background, gold trims, a
 * type icon and a tinted rarity border. ChestItem gives any drawable a shared sequence of appear,
 * move, scale and idle float. ChestChest extends it to flash a chest graphic once it lands, fade
 * it out and report the dismissal. GoldCardSheen sweeps two masked glow strips across a gold card
 * on a repeating timer. In Appear, the move and the scale-up run together, floating begins when
 * scaling ends, and ItemAppeared runs when the move ends.
 */
using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Core;
using UnityEngine;
using CrusadersGame.Defs;
using Engine.Utilities;



namespace CrusadersGame.GameScreen.Loot
{
	/// <summary>
	/// Card face built from fixed child drawables. IsGold chooses which background and trims show,
	/// SetRarity tints the border, and SetTypeIcon swaps the corner icon. Init must run to position
	/// the parts.
	/// </summary>
	public class ChestCardBG : Drawable
	{
		protected Drawable frontBackground = new Drawable("LootCardFrontBG");
		protected Drawable goldFrontBackground = new Drawable("LootCardFrontBG_Gold");
		protected Drawable rarityBorder = new Drawable("LootCardBorder");
		protected Drawable goldTop = new Drawable("LootCardBorder_Gold");
		protected Drawable goldBottom = new Drawable("LootCardBorder_Gold");

		protected Drawable typeIcon = new Drawable();

		public ChestCardBG()
		{
			AdditionalMouseRect = new Rect(0, 0, rarityBorder.Width, rarityBorder.Height);

			MouseChildren = false;
			addChild(goldTop);
			addChild(goldBottom);
			addChild(goldFrontBackground);
			addChild(frontBackground);
			addChild(typeIcon);
			addChild(rarityBorder);

			// The border gets a nine-slice rect and is then stretched to the card size of 194 by
			// 276.
			rarityBorder.NineRect = new Rect(0.6f, 0.6f, 0.7f, 0.7f);
			rarityBorder.Width = 194;
			rarityBorder.Height = 276;
		}

		private bool isGold;

		public Drawable GoldTop
		{
			get { return goldTop; }
		}

		public Drawable GoldBottom
		{
			get { return goldBottom; }
		}

		/// <summary>
		/// The setter keeps exactly one of the two front backgrounds visible and shows both gold
		/// trims only on gold cards.
		/// </summary>
		public bool IsGold
		{
			get { return isGold; }

			set
			{
				isGold = value;

				goldTop.Visible = isGold;
				goldBottom.Visible = IsGold;
				goldFrontBackground.Visible = isGold;
				frontBackground.Visible = !isGold;
			}
		}

		/// <summary>
		/// These per-rarity tables are indexed by the Rarity cast to int. Each holds six entries,
		/// so only values 0 to 5 are valid and any other throws IndexOutOfRangeException. colors
		/// and textColors differ only in their last entry, and borderColors uses different shades
		/// from index 2 on.
		/// </summary>
		static Color[] colors =
		{
			new Color(0.8f, 0.8f, 0.8f, 1.0f),
			new Color(1, 1, 1, 1.0F),
			new Color(0, 0.624F, 0, 1.0f),
			new Color(0.059F, 0.431F, 0.729F, 1.0f),
			new Color(0.624F, 0.0F, 1, 1.0f),
			new Color(1, 0.86f, 0, 1.0f),
		};

		static Color[] textColors =
		{
			new Color(0.8f, 0.8f, 0.8f, 1.0f),
			new Color(1, 1, 1, 1.0F),
			new Color(0, 0.624F, 0, 1.0f),
			new Color(0.059F, 0.431F, 0.729F, 1.0f),
			new Color(0.624F, 0.0F, 1, 1.0f),
			new Color(0.8f, 0.2f, 0f, 1.0f),
		};

		static Color[] borderColors =
		{
			new Color(0.8f, 0.8f, 0.8f, 1.0f),
			new Color(1, 1, 1, 1.0F),
			new Color(0.27F, 0.89F, 0, 1.0f), //greenist
			new Color(0.16F, 0.33F, 1.0f, 1.0f), //bluest
			new Color(0.6F, 0.0F, 1.0f, 1.0f), //purpleist
			new Color(1, 0.6f, 0, 1.0f), //orange
		};

		public static Color GetRarityColor(Rarity rarity)
		{
			return colors[(int)rarity];
		}

		public static Color GetRarityTextColor(Rarity rarity)
		{
			return textColors[(int)rarity];
		}

		public static Color GetRarityBorderColor(Rarity rarity)
		{
			return borderColors[(int)rarity];
		}

		/// <summary>
		/// Only the border is tinted; the backgrounds keep their own colours.
		/// </summary>
		public void SetRarity(Rarity rarity)
		{
			rarityBorder.Tint = GetRarityBorderColor(rarity);
		}

		/// <summary>
		/// Detaching the icon first means Warp, and any type not listed, ends with no icon. Every
		/// other listed type reattaches it and loads its graphic.
		/// </summary>
		public void SetTypeIcon(CardType type)
		{
			removeChild(typeIcon);

			switch (type)
			{
				case CardType.Warp:
					break;
				case CardType.Gold:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Coin", -1, -1);
					break;
				
				case CardType.Buff:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Buff", -1, -1);
					break;

				case CardType.Trinket:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Trinket", -1, -1);
					break;

				case CardType.Gear:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Equipment", -1, -1);
					break;

				case CardType.Recipe:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Recipe", -1, -1);
					break;

				case CardType.CraftingMaterial:
					addChild(typeIcon);
					typeIcon.LoadFromGraphicName("LootCardIcon_Material", -1, -1);
					break;
			}
		}

		/// <summary>
		/// Lays out the parts and applies gold, rarity and icon in that order. The defaults give a
		/// common, non-gold card with the coin icon.
		/// </summary>
		public void Init(Rarity rarity = Rarity.Common, bool isGold = false, CardType type = CardType.Gold)
		{
			rarityBorder.X = 1;
			rarityBorder.Y = 1;
			
			IsGold = isGold;

			SetRarity(rarity);
			SetTypeIcon(type);

			goldTop.X = -17f;
			goldTop.Y = -30f;

			// The bottom trim reuses the top graphic flipped vertically. With the flip it sits 30
			// below the front background's height, mirroring the top trim's -30 offset, and both
			// trims are shifted 17 left.
			goldBottom.ScaleY = -1;
			goldBottom.X = -17f;
			goldBottom.Y = goldFrontBackground.Height + 30;

			typeIcon.X = 10;
			typeIcon.Y = 10;
		}
	}

	/// <summary>
	/// Chest item that, once it has arrived, flashes its graphic, then fades out, notifies
	/// OnDismiss and detaches itself from its parent.
	/// </summary>
	public class ChestChest : ChestItem
	{
		protected UniformScaledGraphic chestGraphic;

		private int fixedGraphicWidth = 86;
		private int fixedGraphicHeight = 60;

		static Color flashColor = new Color(0.624F, 0.0F, 1, 1.0f);
		protected EffectGenericFlash flashAnimation = new EffectGenericFlash();

		Drawable animationGraphic = new Drawable();

		public ChestChest()
		{
			SetGameObjectName("ChestChest");

			chestGraphic = new UniformScaledGraphic(fixedGraphicWidth, fixedGraphicHeight);
			addChild(chestGraphic);

			// Centres the fixed 86 by 60 box on the item's origin, at -43 and -30.
			chestGraphic.X = -fixedGraphicWidth / 2;
			chestGraphic.Y = -fixedGraphicHeight / 2;
		}

		public void Init(int chestTypeID)
		{
			var chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
			int chestGraphicID = chestTypeDef.GraphicID;

			chestGraphic.SetGraphicByID(chestGraphicID);
			chestGraphic.Contents.Alpha = 1f;

			// A second copy of the same graphic is the flash target. It can only be scaled once
			// loaded, so its setup waits for the load event.
			animationGraphic.OnGraphicLoaded += FixAnimationGraphic;
			animationGraphic.LoadFromGraphicID(chestGraphicID);
		}

		private void FixAnimationGraphic(Drawable d)
		{
			// Copies the scale chosen for the visible chest contents so the flash copy matches
			// their size.
			d.ScaleX = chestGraphic.Contents.ScaleX;
			d.ScaleY = chestGraphic.Contents.ScaleY;

			flashAnimation.Init(d, 0.7f, flashColor);
		}

		protected override void ItemAppeared()
		{
			addChild(flashAnimation);
			// Aligns the flash with the contents, which are offset inside chestGraphic.
			flashAnimation.X = chestGraphic.X + chestGraphic.Contents.X;
			flashAnimation.Y = chestGraphic.Y + chestGraphic.Contents.Y;
			flashAnimation.OnFinish = Flashed;

			flashAnimation.Go();
		}

		protected void Flashed()
		{
			removeChild(flashAnimation);
			Dismiss();
		}

		public void Dismiss()
		{
			SoundPlayer.Instance.PlaySound(64, 0.5f);
			// Fades the chest contents from their current alpha to 0 over 0.5 seconds; the end of
			// the fade calls FinishedDismissing.
			new SimpleTween(delegate(float a) { chestGraphic.Contents.Alpha = a; }, SimpleTween.EaseLinear, chestGraphic.Contents.Alpha, 0f, 0.5f, false).OnFinish =
				FinishedDismissing;
		}

		public void FinishedDismissing()
		{
			// Listeners are told before the item detaches, so at that moment it is still attached
			// to its parent.
			if (OnDismiss != null)
			{
				OnDismiss(this);
			}

			if (Parent != null)
			{
				Parent.removeChild(this);
			}
		}
	}

	/// <summary>
	/// Base for loot display items. Appear runs the arrival animation and calls the callback and
	/// ItemAppeared when the move ends. Floating is a per-frame wobble that MoveTo pauses and then
	/// resumes.
	/// </summary>
	public class ChestItem : Drawable
	{

		public Action<ChestItem> OnDismiss;
		public Action ReturnToPool;
		
		public bool CanShow;
		protected int topCardOffset;

		protected SimpleTween rotateTween = new SimpleTween();
		protected SimpleTween scaleTween = new SimpleTween();

		float floatSpeed = 10;
		float floatT;
		float floatMaxX = 20;
		float floatMaxY = 20;
		float floatOffsetX;
		float floatOffsetY;
		float floatAnchorX;
		float floatAnchorY;
		
		
				protected bool appearComplete;
				protected Action<ChestItem> appearCallback;

				SimpleTimer delayTimer = new SimpleTimer();


				public ChestItem()
				{
				}


				/// <summary>
				/// Hides the item at once and restarts any pending delay, so only the latest call's
				/// Appear runs.
				/// </summary>
				public void AppearWithDelay(float delay, Vector3 appearLocation, Action<ChestItem> callback = null)
				{
					Alpha = 0;
					var scale = 0.1f;
					ScaleY = scale;
					ScaleX = scale;
					if (delayTimer.Active)
					{
						delayTimer.Stop();
					}
					delayTimer.Start(delay, delegate { Appear(appearLocation, callback); });
				}

		/// <summary>
		/// appearLocation.z is used as the target rotation, not as depth. The move and the scale
		/// both take 0.2 seconds, and floating starts when the scale-up ends.
		/// </summary>
		public void Appear(Vector3 appearLocation, Action<ChestItem> callback = null)
				{
					SoundPlayer.Instance.PlaySound(64, 0.5f);
					appearCallback = callback;
					
					Alpha = 1f;
					var scale = 0.1f;
					ScaleY = scale;
					ScaleX = scale;

					RotateTo(appearLocation.z);
					MoveTo(appearLocation.x, appearLocation.y, AppearComplete, 0.2f);
					ScaleUp(StartFloat);
				}

				public void SetTopCardOffset(int offset)
				{
					topCardOffset = offset;
				}

				/// <summary>
				/// The external callback runs before appearComplete is set and before the
				/// ItemAppeared hook.
				/// </summary>
				void AppearComplete()
				{
					if (appearCallback != null)
					{
						appearCallback(this);
					}

					appearComplete = true;
					ItemAppeared();
				}

				protected virtual void ItemAppeared()
				{
				}

				#region Animation
				public void RotateTo(float toRotation, SimpleTweenFinish callback = null, float time = 0.2f)
				{
					if (rotateTween.Active)
					{
						rotateTween.Stop();
					}

					// Starts from the current rotation, so a restarted rotation continues from
					// wherever the stopped tween left it.
					rotateTween.Init(delegate(float rot) { Rotation = rot; }, SimpleTween.EaseLinear, rotation, toRotation, time, true);
					rotateTween.OnFinish = callback;
				}

				public virtual void MoveTo(float toX, float toY, SimpleTweenFinish callback = null, float time = 0.2f)
				{

					// UpdateFloat writes x and y every frame from its anchor, which would override
					// the tweens, so floating stops for the move. wasFloating is a field read when
					// the move ends, so calling EndFloat during the move cancels the restart.
					wasFloating = floating;
					EndFloatInternal();

					// The counter waits for both axis tweens. Only after the second one finishes
					// does it resume floating and call the callback.
					CountWaiter moveCounter = new CountWaiter();
					moveCounter.Init(delegate
					                 	{
					                 		if (wasFloating)
					                 		{
					                 			StartFloat();
					                 		}

					                 		if (callback != null)
					                 			callback();
					                 	});

					var xTween = new SimpleTween(delegate(float x) { X = x; }, SimpleTween.EaseLinear, X, toX, time, true);
					moveCounter.Wait();
					xTween.OnFinish = delegate { moveCounter.WaitDone(); };
					var yTween = new SimpleTween(delegate(float y) { Y = y; }, SimpleTween.EaseLinear, Y, toY, time, true);
					moveCounter.Wait();
					yTween.OnFinish = delegate { moveCounter.WaitDone(); };
				}

				public void ScaleTo(float start, float end, float time, SimpleTweenFinish callback = null)
				{
					if (scaleTween != null)
					{
						scaleTween.Stop();
					}

					ScaleX = start;
					ScaleY = start;
					scaleTween = new SimpleTween(delegate(float scale)
					                             	{
														var scaleTemp = scale;
					                             		
														ScaleX = scaleTemp;
														ScaleY = scaleTemp;
					                             	}, SimpleTween.EaseLinear, start, end, time, false);
					scaleTween.OnFinish = callback;
				}

				public void ScaleUp(SimpleTweenFinish callback = null)
				{
					ScaleTo(0.1f, 1f, 0.2f, callback);
				}

				/// <summary>
				/// Re-anchors at the current position on each start, so after a move the wobble
				/// centres on the new spot.
				/// </summary>
				public void StartFloat()
				{
					if (floating)
						return;

					floating = true;

					floatAnchorX = x;
					floatAnchorY = y;

					floatT = 0f;
					
					// Each axis gets its own frequency of 0.2 plus RandomDouble times 0.4, so the
					// two axes drift out of step.
					floatSpeed = 0.6f;

					var minT = 0.2f;
					floatOffsetX = minT + (float)Utils.RandomDouble() * (floatSpeed - minT);
					floatOffsetY = minT + (float)Utils.RandomDouble() * (floatSpeed - minT);
					
					EnterFrameManager.Instance.Add(this, UpdateFloat);
					
				}
				

				/// <summary>
				/// Offsets each axis by up to 3 units around the anchor. For example, with
				/// floatOffsetX 0.5 and floatT 0.5 the sine argument is pi/2, so x is anchor plus
				/// 3; with floatOffsetY 0.5 the cosine is 0, so y sits on its anchor.
				/// </summary>
				public void UpdateFloat(float timeElapsed)
				{
					floatT += timeElapsed;
					var dX = floatAnchorX + 3 * (float)Math.Sin(2 * Math.PI * floatT * floatOffsetX);
					var dY = floatAnchorY + 3 * (float)Math.Cos(2 * Math.PI * floatT * floatOffsetY);
					
					x = dX;
					y = dY;
				}
				

				bool wasFloating;
				bool floating;

				/// <summary>
				/// The public stop also clears wasFloating, so a move already in progress does not
				/// restart floating when it ends.
				/// </summary>
				public void EndFloat()
				{
					wasFloating = false;
					EndFloatInternal();
				}

				private void EndFloatInternal()
				{
					if (floating == false)
						return;

					floating = false;

					EnterFrameManager.Instance.Remove(this);
				}
				#endregion

		public virtual void EnableFlip(){}
		public virtual void DisableFlip(){}
	}

	/// <summary>
	/// Sheen overlay for a gold card. Two rotated, stretched glow strips are clipped by masks and
	/// swept diagonally by one tween, then restarted after a pause until Stop is called.
	/// </summary>
	public class GoldCardSheen : Drawable
	{
		ChestCardBG parentCardBG;

		bool animating = false;

		Drawable softGlow = new Drawable("GoldCardGlowSoft");
		Drawable hardGlow = new Drawable("GoldCardGlowHard");

		/// <summary>
		/// A full gold card used only as mask layer 16, giving the soft glow the card's whole
		/// outline.
		/// </summary>
		ChestCardBG softGlowMask = new ChestCardBG();
		Drawable hardGlowMask = new Drawable();
		/// <summary>
		/// Both gold trim edge graphics form mask layer 17, so the hard glow shows only over the
		/// trims; Layout places them.
		/// </summary>
		Drawable hardGlowMaskTop = new Drawable("LootCardBorder_Gold_Edges");
		Drawable hardGlowMaskBot = new Drawable("LootCardBorder_Gold_Edges");

		SimpleTween glowTween = new SimpleTween();
		SimpleTimer glowRestart = new SimpleTimer();

		public GoldCardSheen(ChestCardBG parentCardBG)
		{
			this.parentCardBG = parentCardBG;
			softGlowMask.Init(Rarity.Common, true, CardType.Gold);
			softGlowMask.SetAsMask(16);
			addChild(softGlowMask);

			// Each glow is a strip tilted and stretched to ScaleY 20 that the tween sweeps across
			// the card.
			softGlow.Rotation = -45;
			softGlow.ScaleX = 1.0f;
			softGlow.ScaleY = 20;

			softGlow.MaskLayer = 16;
			softGlow.Masked = true;

			addChild(softGlow);

			hardGlowMask.addChild(hardGlowMaskTop);
			hardGlowMask.addChild(hardGlowMaskBot);
			hardGlowMask.SetAsMask(17);
			addChild(hardGlowMask);

			hardGlow.Alpha = 0.75f;
			hardGlow.Rotation = -60;
			hardGlow.ScaleX = 1.0f;
			hardGlow.ScaleY = 20;

			hardGlow.MaskLayer = 17;
			hardGlow.Masked = true;

			addChild(hardGlow);
		}

		/// <summary>
		/// Copies the parent card's trim positions and flip. Call it after the parent's Init has
		/// placed them.
		/// </summary>
		public void Layout()
		{
			hardGlowMaskTop.X = parentCardBG.GoldTop.X;
			hardGlowMaskTop.Y = parentCardBG.GoldTop.Y;

			hardGlowMaskBot.X = parentCardBG.GoldBottom.X;
			hardGlowMaskBot.Y = parentCardBG.GoldBottom.Y;
			hardGlowMaskBot.ScaleY = parentCardBG.GoldBottom.ScaleY;
		}

		/// <summary>
		/// Repeated Start calls while the sheen is running are ignored.
		/// </summary>
		public void Start()
		{
			if (animating == true)
				return;

			animating = true;

			SetGlowTween();
			glowTween.OnFinish = FinishedTween;
		}

		void SetGlowTween()
		{
			glowTween.Init(UpdateSoftGlow, SimpleTween.EaseLinear,
				0f, 1f, 1.4f, false);
		}

		void FinishedTween()
		{
               // After each 1.4 second sweep the glow waits 1.5 seconds, then the tween is set up
               // again from 0.
               glowRestart.Start(1.5f, SetGlowTween);
			}

		void UpdateSoftGlow(float val)
		{
               // At val 0 the soft strip is at (-200, -300), at 0.5 at (100, 150), and at 1 at
               // (400, 600). The hard strip travels further, from (-250, -350) to (500, 750), so
               // it moves faster than the soft one.
               softGlow.X = -200 + val * 600;
               softGlow.Y = -300 + val * 900;

               hardGlow.X = -250 + val * 750;
               hardGlow.Y = -350 + val * 1100;
		}
		
		public void Stop()
		{
               if (animating == false)
                       return;

               animating = false;

               // Both the running sweep and any pending restart are stopped so the loop cannot
               // resume.
               glowTween.Stop();
               glowRestart.Stop();
		}
	}
}
