using System;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// A ring drawn as a mesh around this drawable's origin. Init sets its radius and line
	/// thickness, Create builds the mesh in a colour; ColorLayer holds the mesh and its Tint.
	/// </summary>
	public class CircleDrawable : Drawable
	{
		private const int Segments = 32;

		private Drawable colorLayer = new Drawable();
		private float radius;
		private float thickness;
		private bool hasMesh;

		public CircleDrawable()
		{
			addChild(colorLayer);
			MouseEnabled = false;
			MouseChildren = false;
		}

		public Drawable ColorLayer
		{
			get { return colorLayer; }
		}

		public bool HasMesh
		{
			get { return hasMesh; }
		}

		public void Init(float radius, float thickness)
		{
			this.radius = radius;
			this.thickness = thickness;
		}

		/// <summary>
		/// The ring's outer edge is at the radius and its inner edge thickness inside it.
		/// </summary>
		public void Create(Color color)
		{
			colorLayer.Tint = color;
			float inner = radius - thickness;

			colorLayer.StartCustomMesh(Segments * 2, Segments * 2);
			for (int i = 0; i < Segments; i++)
			{
				double angle = i * Math.PI * 2 / Segments;
				float cos = (float)Math.Cos(angle);
				float sin = (float)Math.Sin(angle);
				colorLayer.Vertex(cos * radius, sin * radius);
				colorLayer.Vertex(cos * inner, sin * inner);
			}
			for (int i = 0; i < Segments; i++)
			{
				int outer = i * 2;
				int nextOuter = ((i + 1) % Segments) * 2;
				colorLayer.Triangle(outer, outer + 1, nextOuter);
				colorLayer.Triangle(outer + 1, nextOuter + 1, nextOuter);
			}
			hasMesh = colorLayer.DoneCustomMesh();
		}
	}
}
