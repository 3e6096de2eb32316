using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// Every texture the graphics are cut from, numbered in the order they were added. Sprite
	/// frames and font glyphs name their texture by this number.
	/// </summary>
	public class TextureManager
	{
		private List<Texture2D> textures = new List<Texture2D>();

		public int AddTexture(Texture2D texture)
		{
			textures.Add(texture);
			return textures.Count - 1;
		}

		public Texture2D GetTextureByID(int id)
		{
			if (id < 0 || id >= textures.Count)
				return null;
			return textures[id];
		}
	}
}
