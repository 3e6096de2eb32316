/*
 * Base for animations that produce transform offsets. Each subclass writes x, y, rotation and
 * scale in Update, and AnimationController adds the positions and rotations and multiplies the
 * scales into a drawable's base transform.
 */
using System;

namespace Engine.Display
{
	public abstract class Animation : IAnimationActor
	{
		public Action            OnComplete;
		public bool              Active;
		protected float          x;
		protected float          rotation;
		protected float          y;
		/// <summary>
		/// Scales start at 1 so that an animation which never touches them leaves the product
		/// unchanged.
		/// </summary>
		protected float          scaleX = 1f;
		protected float          scaleY = 1f;

		protected Animation()
		{
		}

		public virtual string Type { get { return String.Empty; } }

		public float X { get { return x; } set { x = value; } }
		public float Rotation { get { return rotation; } set { rotation = value; } }
		public float Y { get { return y; } set { y = value; } }

		public float ScaleX { get { return scaleX; } set { scaleX = value; } }
		public float ScaleY { get { return scaleY; } set { scaleY = value; } }
		public abstract void Update(float timeElapsed);
	}
}
