using System;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// A straight arrow drawn as a mesh: a shaft of the given width from one point to another,
	/// ending in a triangular head at the second point. The mesh lives on ColorLayer, whose Tint
	/// colours the arrow.
	/// </summary>
	public class ArrowDrawable : Drawable
	{
		private Drawable colorLayer = new Drawable();
		private float width;
		private bool hasMesh;

		public ArrowDrawable()
		{
			addChild(colorLayer);
			MouseEnabled = false;
			MouseChildren = false;
		}

		public Drawable ColorLayer
		{
			get { return colorLayer; }
		}

		/// <summary>
		/// True once Init has run; the drawable keeps its width across pool reuse.
		/// </summary>
		public bool HasMesh
		{
			get { return hasMesh; }
		}

		public void Init(float width)
		{
			this.width = width;
			hasMesh = true;
		}

		/// <summary>
		/// Rebuilds the mesh between two points in this drawable's parent space. The head is twice
		/// the shaft width wide and as long as it is wide, shortened for arrows shorter than that.
		/// </summary>
		public void DoArrowCalculations(VectorD from, VectorD to)
		{
			X = 0;
			Y = 0;

			VectorD dir = new VectorD(to.x - from.x, to.y - from.y);
			double length = dir.Length;
			if (length <= 0)
			{
				return;
			}
			dir.x /= length;
			dir.y /= length;
			// Perpendicular to the arrow, for the shaft and head half widths.
			VectorD side = new VectorD(-dir.y, dir.x);

			double headLength = Math.Min(width * 2, length);
			double halfShaft = width / 2;
			double halfHead = width;
			VectorD headBase = new VectorD(to.x - dir.x * headLength, to.y - dir.y * headLength);

			// Drawable space runs y down while the mesh runs y up, so every y is negated.
			colorLayer.StartCustomMesh(7, 3);
			colorLayer.Vertex((float)(from.x + side.x * halfShaft), (float)-(from.y + side.y * halfShaft));
			colorLayer.Vertex((float)(from.x - side.x * halfShaft), (float)-(from.y - side.y * halfShaft));
			colorLayer.Vertex((float)(headBase.x - side.x * halfShaft), (float)-(headBase.y - side.y * halfShaft));
			colorLayer.Vertex((float)(headBase.x + side.x * halfShaft), (float)-(headBase.y + side.y * halfShaft));
			colorLayer.Vertex((float)(headBase.x + side.x * halfHead), (float)-(headBase.y + side.y * halfHead));
			colorLayer.Vertex((float)(headBase.x - side.x * halfHead), (float)-(headBase.y - side.y * halfHead));
			colorLayer.Vertex((float)to.x, (float)-to.y);
			colorLayer.Triangle(0, 1, 2);
			colorLayer.Triangle(0, 2, 3);
			colorLayer.Triangle(4, 5, 6);
			colorLayer.DoneCustomMesh();
		}
	}
}
