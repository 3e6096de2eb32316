using Engine.Display;

namespace Engine.Utilities
{
	/// <summary>
	/// One entry of a recycling scroll pane: its data and its place and size in the pane. The
	/// drawable showing it is asked for from DrawableSource only while the entry is in view, and
	/// handed back through ReturnDrawable when it leaves, so a few drawables serve a long list.
	/// </summary>
	public class RecycledScrollItem<TData, TClip> where TClip : Drawable
	{
		public delegate TClip DrawableSource(TData data);
		public delegate void ReturnDrawable(TClip clip);

		private TData data;
		private TClip clip;
		private float x;
		private float y;
		private float width;
		private float height;
		private DrawableSource source;
		private ReturnDrawable returnDrawable;

		public RecycledScrollItem(TData data, int width, int height, DrawableSource source, ReturnDrawable returnDrawable)
		{
			this.data = data;
			this.width = width;
			this.height = height;
			this.source = source;
			this.returnDrawable = returnDrawable;
		}

		public TData Data
		{
			get { return data; }
		}

		/// <summary>
		/// The drawable showing this entry, or null while it is out of view.
		/// </summary>
		public TClip Clip
		{
			get { return clip; }
		}

		public bool HasClip
		{
			get { return clip != null; }
		}

		public float X
		{
			get { return x; }
			set
			{
				x = value;
				if (clip != null)
					clip.X = x;
			}
		}

		public float Y
		{
			get { return y; }
			set
			{
				y = value;
				if (clip != null)
					clip.Y = y;
			}
		}

		public float Width
		{
			get { return width; }
		}

		public float Height
		{
			get { return height; }
		}

		/// <summary>
		/// The entry's drawable, asked for from the source if it has none yet.
		/// </summary>
		public TClip GetDrawable()
		{
			if (clip == null)
			{
				clip = source(data);
				clip.X = x;
				clip.Y = y;
			}
			return clip;
		}

		public void AddTo(Drawable parent)
		{
			parent.addChild(GetDrawable());
		}

		/// <summary>
		/// Takes the drawable off the pane and hands it back.
		/// </summary>
		public void Remove()
		{
			if (clip == null)
				return;
			TClip returned = clip;
			clip = null;
			returned.RemoveFromParent();
			if (returnDrawable != null)
				returnDrawable(returned);
		}
	}
}
