using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// Base of the loaders that turn a graphics file into GraphicDefs. A loader fills textures
	/// and graphicDefs, numbering textures from 0 within its own file, then calls
	/// AddToGraphicFactory.
	/// </summary>
	public abstract class GraphicLoader
	{
		protected List<byte[]> entries = new List<byte[]>();
		protected List<string> entryNames = new List<string>();
		protected List<Texture2D> textures = new List<Texture2D>();
		protected List<GraphicDef> graphicDefs = new List<GraphicDef>();

		/// <summary>
		/// Set before loading; compresses the textures read.
		/// </summary>
		public bool compress;

		protected GraphicLoader()
		{
		}

		public abstract void LoadFromBytes(byte[] bytes);

		/// <summary>
		/// Moves the file's textures into the texture cache and renumbers the frames to match,
		/// then registers every def read.
		/// </summary>
		protected void AddToGraphicFactory()
		{
			int firstTextureID = 0;
			for (int i = 0; i < textures.Count; i++)
			{
				int id = GraphicFactory.Instance.AddTextureToCache(textures[i]);
				if (i == 0)
					firstTextureID = id;
			}

			foreach (GraphicDef def in graphicDefs)
			{
				def.AddTextureIDOffset(firstTextureID);
				GraphicFactory.Instance.AddGraphicDef(def);
			}
		}
	}
}
