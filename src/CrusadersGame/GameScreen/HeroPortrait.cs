using System;
using Engine.Display;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// A hero's portrait at a requested size. It follows the hero's portrait graphic while shown
	/// (some effects swap it) and reports presses and clicks on itself and when its graphic has
	/// loaded.
	/// </summary>
	public class HeroPortrait : Drawable
	{
		public event Action<HeroPortrait> OnLoaded;
		public Action<HeroPortrait> OnMouseDown;
		public Action<HeroPortrait> OnMouseClick;

		private Drawable portraitDrawable = new Drawable();
		private Hero hero;
		private int requestedWidth;
		private int requestedHeight;

		public HeroPortrait()
		{
			addChild(portraitDrawable);
			portraitDrawable.OnGraphicLoaded += PortraitGraphicLoaded;
			portraitDrawable.Events.MouseDown += PortraitMouseDown;
			portraitDrawable.Events.MouseClick += PortraitMouseClick;
		}

		public Hero Hero
		{
			get { return hero; }
		}

		public Drawable PortraitDrawable
		{
			get { return portraitDrawable; }
		}

		public int RequestedWidth
		{
			get { return requestedWidth; }
		}

		public int RequestedHeight
		{
			get { return requestedHeight; }
		}

		public void Init(Hero hero, int width, int height)
		{
			if (this.hero != hero)
			{
				Hide();
				this.hero = hero;
				hero.OnHeroPortraitGraphicChanged += LoadPortrait;
			}
			requestedWidth = width;
			requestedHeight = height;
			LoadPortrait();
		}

		/// <summary>
		/// Stops following the hero; Init picks a hero up again.
		/// </summary>
		public void Hide()
		{
			if (hero != null)
			{
				hero.OnHeroPortraitGraphicChanged -= LoadPortrait;
				hero = null;
			}
		}

		private void LoadPortrait()
		{
			portraitDrawable.LoadFromGraphicID(hero.HeroPortraitGraphic, requestedWidth, requestedHeight);
		}

		private void PortraitGraphicLoaded(Drawable drawable)
		{
			if (OnLoaded != null)
			{
				OnLoaded(this);
			}
		}

		private void PortraitMouseDown(Drawable drawable)
		{
			if (OnMouseDown != null)
			{
				OnMouseDown(this);
			}
		}

		private void PortraitMouseClick(Drawable drawable)
		{
			if (OnMouseClick != null)
			{
				OnMouseClick(this);
			}
		}
	}
}
