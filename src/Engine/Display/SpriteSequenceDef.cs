using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// One animation sequence of a graphic: for each frame, its rectangle on the texture (in
	/// texture coordinates), its size in pixels, its centre point, the texture it is on and how
	/// many ticks it lasts.
	/// </summary>
	public class SpriteSequenceDef
	{
		public List<Rect> Rects = new List<Rect>();
		public List<Rect> PixelRects = new List<Rect>();
		public List<Vector2> CenterPoints = new List<Vector2>();
		public List<int> TextureIDs = new List<int>();
		public List<int> FrameDurations = new List<int>();

		public int NumFrames
		{
			get { return Rects.Count; }
		}

		public void AddFrame(Vector2 centerPoint, Rect textureRect, Rect pixelRect, int textureID, int duration = 1)
		{
			CenterPoints.Add(centerPoint);
			Rects.Add(textureRect);
			PixelRects.Add(pixelRect);
			TextureIDs.Add(textureID);
			FrameDurations.Add(duration);
		}

		/// <summary>
		/// Moves every frame to texture ids offset further on, for textures appended after
		/// others.
		/// </summary>
		public void AddTextureIDOffset(int offset)
		{
			for (int i = 0; i < TextureIDs.Count; i++)
				TextureIDs[i] += offset;
		}
	}
}
