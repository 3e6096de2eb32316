using System;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// Shows a graphic scaled by the same amount both ways to fit a fixed box and centred in it,
	/// never scaled past maxScale. The graphic is loaded at the size nearest the box. The whole
	/// box is what the mouse hits, so the graphic inside takes no mouse events of its own.
	/// </summary>
	public class UniformScaledGraphic : Drawable
	{
		public Drawable Contents = new Drawable();
		public event Action<UniformScaledGraphic> OnUSGLoaded;

		private int maxWidth;
		private int maxHeight;
		private float maxScale;

		public UniformScaledGraphic(int maxWidth, int maxHeight, float maxScale = float.MaxValue)
		{
			this.maxScale = maxScale;
			Contents.MouseEnabled = false;
			addChild(Contents);
			Contents.OnGraphicChanged += ContentsChanged;
			SetSize(maxWidth, maxHeight);
		}

		public UniformScaledGraphic(string graphicName, int maxWidth, int maxHeight, float maxScale = float.MaxValue)
			: this(maxWidth, maxHeight, maxScale)
		{
			if (!string.IsNullOrEmpty(graphicName))
				SetGraphicByName(graphicName);
		}

		public int MaxWidth
		{
			get { return maxWidth; }
		}

		public int MaxHeight
		{
			get { return maxHeight; }
		}

		public void SetSize(int maxWidth, int maxHeight)
		{
			this.maxWidth = maxWidth;
			this.maxHeight = maxHeight;
			AdditionalMouseRect = new Rect(0, 0, maxWidth, maxHeight);
			ContentsUpdated();
		}

		public void SetSize(int maxWidth, int maxHeight, float maxScale)
		{
			this.maxScale = maxScale;
			SetSize(maxWidth, maxHeight);
		}

		public void SetGraphicByID(int id)
		{
			Contents.LoadFromGraphicID(id, maxWidth, maxHeight);
		}

		public void SetGraphicByName(string name)
		{
			Contents.LoadFromGraphicName(name, maxWidth, maxHeight);
		}

		public void Clear()
		{
			Contents.SetGraphicDef(null);
		}

		/// <summary>
		/// Fits the contents to the box again; call it after changing the contents' frame or
		/// sequence by hand.
		/// </summary>
		public void ContentsUpdated()
		{
			Contents.ScaleX = 1f;
			Contents.ScaleY = 1f;
			Rect r = Contents.getRect();
			if (r.width <= 0 || r.height <= 0)
				return;
			float scale = Math.Min(Math.Min(maxWidth / r.width, maxHeight / r.height), maxScale);
			Contents.ScaleX = scale;
			Contents.ScaleY = scale;
			Contents.X = (maxWidth - r.width * scale) / 2 - r.x * scale;
			Contents.Y = (maxHeight - r.height * scale) / 2 - r.y * scale;
		}

		private void ContentsChanged(Drawable d)
		{
			ContentsUpdated();
			if (OnUSGLoaded != null && Contents.Graphic != null && Contents.Graphic.LoadStatus == GraphicDef.LoadState.Loaded)
				OnUSGLoaded(this);
		}
	}
}
