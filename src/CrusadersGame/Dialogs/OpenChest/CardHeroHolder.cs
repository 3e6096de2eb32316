/*
 * Draws a hero card around its own centre: a frame, a hero portrait, an optional tilted caption,
 * and a glow used for a flash. Init loads a hero's portrait and clears any earlier caption.
 * StartEnchantedAnimation moves and scales the holder with three tweens. When all three finish, a
 * CountWaiter runs ShowFlash, then FlashFade fades the glow out, and FlashDone releases the
 * caller's waiter and writes the enchanted caption. The caller's waiter gets one Wait in ShowFlash
 * and one WaitDone in FlashDone, so it stays held until the whole flash is over.
 */
using Engine.Display;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.OpenChest
{
    public class CardHeroHolder : Drawable
    {
        private Drawable background = new Drawable("UI_HeroHolder");
        private Drawable hero = new Drawable();
        private Drawable textField = new Drawable();

        private Drawable glowHolder = new Drawable();
        private Drawable glow = new Drawable("GlowBox_Corner");

        private CountWaiter heroHolderMoveWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);
        SimpleTween scaleHolder = new SimpleTween();
        SimpleTween moveXHolder = new SimpleTween();
        SimpleTween moveYHolder = new SimpleTween();
        SimpleTween glowAlphaTween = new SimpleTween();

        public CardHeroHolder() : base()
        {
            // The background is drawn centred on the origin, so the extra mouse rectangle is
            // offset by half its size to cover it. MouseChildren is false, so this holder takes
            // the clicks rather than its children.
            AdditionalMouseRect = new Rect(-this.background.Width / 2, -this.background.Height / 2, (float)this.background.Width, (float)this.background.Height);
            MouseChildren = false;
            addChild(this.background);
            this.background.X = (float)(-this.background.Width / 2);
            this.background.Y = (float)(-this.background.Height / 2);
            addChild(this.hero);
            this.glowHolder.addChild(this.glow);
            this.glow.X = (float)(-this.glow.Width / 2);
            this.glow.Y = (float)(-this.glow.Height / 2);            
        }

        public void Init(int heroID)
        {
            // A reused holder may still show the caption added by SetEquippedText, so it is
            // detached here and its tilt is reset.
            if (this.textField.Parent != null)
            {
                this.textField.Parent.removeChild(this.textField);
            }
            HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(heroID);
            // The portrait is placed only after its graphic loads, because its size is not known
            // before then.
            this.hero.OnGraphicLoaded += delegate(Drawable d)
            {
                this.FixHeroGraphic(d, heroDef);
            };
            this.hero.LoadFromGraphicID(heroDef.Graphic, -1, -1);
            this.textField.Rotation = 0;
        }

        private void FixHeroGraphic(Drawable d, HeroDef heroDef)
        {
            // Centres the portrait horizontally. The sequence is set before the bounds are read,
            // so the vertical offset, a quarter of the bounds height plus the hero's
            // PortraitOffsetY, uses the frame that is actually shown.
            this.hero.X = (float)(-this.hero.Width / 2);
            this.hero.SetSequence(1, 0, false);
            Rect heroBounds = this.hero.getBounds(false);
            this.hero.Y = heroBounds.height / 4f + heroDef.PortraitOffsetY;
        }

        public void SetEquippedText(string text)
        {
            this.addChild(this.textField);
            this.textField.SetText(text, "Grobold12", "left", 1f);
            // Centres the caption within the background's width and tilts it by 3.
            this.textField.X = this.background.X + (this.background.Width - this.textField.TextWidth) / 2;
            this.textField.Y = this.background.Height / 2 - 20f;
            this.textField.Rotation = 3f;
        }

        internal void StartEnchantedAnimation(Vector2 pos, float scale, CountWaiter deWaiter)
        {
            // Each of the three tweens below adds one Wait to heroHolderMoveWaiter and calls
            // WaitDone when it finishes. The waiter's callback, ShowFlash, continues the chain.
            // All three tweens are linear over 0.3 s, so they end together.
            this.heroHolderMoveWaiter.Init(delegate()
            {
                this.ShowFlash(deWaiter);
            });
            this.scaleHolder.Init(delegate(float s)
            {
                this.ScaleY = s;
                this.ScaleX = s;
            }, new SimpleTween.TweenFunction(SimpleTween.EaseLinear), this.ScaleX, scale, 0.3f, false);
            this.heroHolderMoveWaiter.Wait();
            this.scaleHolder.OnFinish = delegate()
            {
                this.heroHolderMoveWaiter.WaitDone();
            };
            this.moveXHolder.Init(delegate(float x)
            {
                this.X = x;
            }, new SimpleTween.TweenFunction(SimpleTween.EaseLinear), this.X, pos.x, 0.3f, false);
            this.heroHolderMoveWaiter.Wait();
            this.moveXHolder.OnFinish = delegate()
            {
                this.heroHolderMoveWaiter.WaitDone();
            };
            this.moveYHolder.Init(delegate(float y)
            {
                this.Y = y;
            }, new SimpleTween.TweenFunction(SimpleTween.EaseLinear), this.Y, pos.y, 0.3f, false);
            this.heroHolderMoveWaiter.Wait();
            this.moveYHolder.OnFinish = delegate()
            {
                this.heroHolderMoveWaiter.WaitDone();
            };
        }
        
        public void ShowFlash(CountWaiter waiter)
        {
            this.addChild(this.glowHolder);
            // scaleY is the same object as glowHolder, so these two lines scale the glow holder to
            // 1.5 on both axes.
            Drawable scaleY = this.glowHolder;
            float scaleX = 1.5f;
            this.glowHolder.ScaleY = scaleX;            
            scaleY.ScaleX = scaleX;
            this.glowHolder.Alpha = 0f;
            // Fades the glow in from 0 to 1 over 0.1 s. The Wait on the caller's waiter is matched
            // by the WaitDone in FlashDone.
            this.glowAlphaTween.Init(delegate(float a)
            {
                this.glowHolder.Alpha = a;
            }, new SimpleTween.TweenFunction(SimpleTween.QuadEaseIn), this.glowHolder.Alpha, 1f, 0.1f, false);
            waiter.Wait();
            this.glowAlphaTween.OnFinish = delegate()
            {
                this.FlashFade(waiter);
            };
        }
        
        public void FlashFade(CountWaiter waiter)
        {
            // Re-inits the same tween to fade from the current alpha, 1 after the fade-in, down to
            // 0, and replaces its OnFinish handler.
            this.glowAlphaTween.Init(delegate(float a)
            {
                this.glowHolder.Alpha = a;
            }, new SimpleTween.TweenFunction(SimpleTween.QuadEaseIn), this.glowHolder.Alpha, 0f, 0.1f, false);
            this.glowAlphaTween.OnFinish = delegate
            {
                this.FlashDone(waiter);
            };
        }
        
        public void FlashDone(CountWaiter waiter)
        {
            // Releases the caller's waiter first, then adds the enchanted caption and removes the
            // glow.
            waiter.WaitDone();
            this.SetEquippedText(CrusadersGameDataSet.Instance.GetTextDefineByKey("chest_card_animation_enchanted"));
            this.removeChild(this.glowHolder);
        }
    }
}
