using System;
using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// Finds graphics by name or id among the sets the graphic defines and the loaders supplied,
	/// and loads them. No art ships with the game, so a graphic without loaded art is loaded as a
	/// blank frame: its defined size, or 64x64. A name or id that nothing defines gets such a
	/// blank graphic too, and a font likewise, so every Drawable still has a size for layout and
	/// clicks.
	/// </summary>
	public class GraphicFactory
	{
		// Properly Lock the Singelton in a threaded sense
		private static volatile GraphicFactory _instance;
		private static object _lock = new object();

		public static GraphicFactory Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new GraphicFactory();
						}
					}
				}
				return _instance;
			}
		}

		public static readonly int BlankSize = 64;
		public static readonly int DefaultFontSize = 12;

		private TextureManager textureManager = new TextureManager();
		private Dictionary<string, GraphicDefNameSet> setsByName = new Dictionary<string, GraphicDefNameSet>();
		private Dictionary<int, GraphicDefNameSet> setsByID = new Dictionary<int, GraphicDefNameSet>();
		/// <summary>
		/// Defs loaded as a single blank frame. A font asked for under such a name is loaded again
		/// with blank glyphs.
		/// </summary>
		private HashSet<GraphicDef> blankDefs = new HashSet<GraphicDef>();
		/// <summary>
		/// Sets made up for a name or id that nothing defined; a set the defines bring later
		/// replaces them.
		/// </summary>
		private HashSet<GraphicDefNameSet> placeholders = new HashSet<GraphicDefNameSet>();
		private int blankTextureID;

		private GraphicFactory()
		{
			blankTextureID = textureManager.AddTexture(new Texture2D(BlankSize, BlankSize));
		}

		public TextureManager TextureManager
		{
			get { return textureManager; }
		}

		public int AddTextureToCache(Texture2D texture)
		{
			return textureManager.AddTexture(texture);
		}

		public Texture2D GetTextureByID(int id)
		{
			return textureManager.GetTextureByID(id);
		}

		/// <summary>
		/// Registers a set read from the graphic defines. A set already known by that name takes
		/// the new sizes in.
		/// </summary>
		public void AddGraphicName(GraphicDefNameSet defSet)
		{
			GraphicDefNameSet existing;
			if (setsByName.TryGetValue(defSet.Name, out existing) && !placeholders.Remove(existing))
				existing.MergeDefs(defSet.Defs);
			else
			{
				setsByName[defSet.Name] = defSet;
				existing = defSet;
			}
			IndexByID(existing);
		}

		/// <summary>
		/// Registers a def made by a loader or a filter; it joins the set of its name.
		/// </summary>
		public void AddGraphicDef(GraphicDef def)
		{
			GraphicDefNameSet set;
			if (setsByName.TryGetValue(def.Name, out set) && !placeholders.Remove(set))
				set.MergeDef(def);
			else
			{
				set = new GraphicDefNameSet(def.Name);
				set.MergeDef(def);
				setsByName[def.Name] = set;
			}
			IndexByID(set);
		}

		private void IndexByID(GraphicDefNameSet set)
		{
			foreach (GraphicDef def in set.Defs)
			{
				if (def.ID > 0)
					setsByID[def.ID] = set;
			}
		}

		public bool HasGraphicDefByName(string name)
		{
			GraphicDefNameSet set;
			return setsByName.TryGetValue(name, out set) && !placeholders.Contains(set);
		}

		public GraphicDef GetGraphicDefByName(string name)
		{
			return GetSizedGraphicDefByName(name, -1, -1);
		}

		/// <summary>
		/// The size nearest the one asked for, else the default size. A width or height of -1 asks
		/// for the default size.
		/// </summary>
		public GraphicDef GetSizedGraphicDefByName(string name, int width, int height)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			GraphicDefNameSet set;
			if (!setsByName.TryGetValue(name, out set))
			{
				set = new GraphicDefNameSet(name);
				set.MergeDef(new GraphicDef { Name = name });
				setsByName[name] = set;
				AddPlaceholder(set);
			}
			return BestSize(set, width, height);
		}

		public GraphicDef GetGraphicDefByID(int id)
		{
			return GetSizedGraphicDefByID(id, -1, -1);
		}

		public GraphicDef GetSizedGraphicDefByID(int id, int width, int height)
		{
			if (id <= 0)
				return null;
			GraphicDefNameSet set;
			if (!setsByID.TryGetValue(id, out set))
			{
				set = new GraphicDefNameSet(id.ToString());
				set.MergeDef(new GraphicDef { ID = id, Name = set.Name });
				setsByID[id] = set;
				AddPlaceholder(set);
			}
			return BestSize(set, width, height);
		}

		/// <summary>
		/// A placeholder is loaded blank at once: it has no other size to swap to once loaded.
		/// </summary>
		private void AddPlaceholder(GraphicDefNameSet set)
		{
			placeholders.Add(set);
			LoadGraphicDef(set.GetDefaultSize());
		}

		private static GraphicDef BestSize(GraphicDefNameSet set, int width, int height)
		{
			return set.GetBestSize(width, height) ?? set.GetDefaultSize();
		}

		/// <summary>
		/// Every def known, all sizes.
		/// </summary>
		public List<GraphicDef> GetGraphicDefList()
		{
			HashSet<GraphicDefNameSet> sets = new HashSet<GraphicDefNameSet>(setsByName.Values);
			sets.UnionWith(setsByID.Values);
			List<GraphicDef> defs = new List<GraphicDef>();
			foreach (GraphicDefNameSet set in sets)
				defs.AddRange(set.Defs);
			return defs;
		}

		/// <summary>
		/// Art a loader supplied is already loaded; anything else is loaded as a blank frame of
		/// the def's size, or 64x64 when the def has none.
		/// </summary>
		public void LoadGraphicDef(GraphicDef def)
		{
			if (def == null || def.LoadStatus == GraphicDef.LoadState.Loaded || def.LoadStatus == GraphicDef.LoadState.Loading)
				return;

			int width = def.Size.Width > 0 ? def.Size.Width : BlankSize;
			int height = def.Size.Height > 0 ? def.Size.Height : BlankSize;
			SpriteSequenceDef sequence = new SpriteSequenceDef();
			sequence.AddFrame(Vector2.zero, BlankTextureRect(width, height), new Rect(0, 0, width, height), blankTextureID);
			blankDefs.Add(def);
			def.Loaded(new List<SpriteSequenceDef> { sequence });
		}

		public void UnloadGraphicDef(GraphicDef def)
		{
			if (def == null)
				return;
			blankDefs.Remove(def);
			def.Unload();
		}

		/// <summary>
		/// The font of that name. Without loaded art it gets blank glyphs for the bytes 32 to 255
		/// in the font's pixel size, taken from the end of its name ("Grobold14" is 14), 12 when
		/// the name ends in none: each glyph is that high and six tenths of it wide.
		/// </summary>
		public GraphicDef GetFontDefByName(string font)
		{
			GraphicDef def = GetGraphicDefByName(font);
			if (def.LoadStatus == GraphicDef.LoadState.Loaded && !blankDefs.Contains(def))
				return def;

			int digits = 0;
			while (digits < font.Length && char.IsDigit(font[font.Length - 1 - digits]))
				digits++;
			int size = digits > 0 ? int.Parse(font.Substring(font.Length - digits)) : DefaultFontSize;
			int width = Mathf.Max(1, Mathf.RoundToInt(size * 0.6f));

			SpriteSequenceDef glyphs = new SpriteSequenceDef();
			for (int i = 32; i < 256; i++)
				glyphs.AddFrame(Vector2.zero, BlankTextureRect(width, size), new Rect(0, 0, width, size), blankTextureID);
			blankDefs.Remove(def);
			def.Loaded(new List<SpriteSequenceDef> { glyphs });
			return def;
		}

		private static Rect BlankTextureRect(int width, int height)
		{
			return new Rect(0, 0, (float)width / BlankSize, (float)height / BlankSize);
		}

		/// <summary>
		/// Reads a graphics file shipped in the game's resources with loader T. A resource that is
		/// not there is logged and skipped, and its graphics load blank.
		/// </summary>
		public void LoadFromResource<T>(string resourceName, bool compress = false, bool unloadResource = true) where T : GraphicLoader, new()
		{
			TextAsset asset = Resources.Load<TextAsset>(resourceName);
			if (asset == null)
			{
				Debug.LogWarning("Graphics resource not found: " + resourceName);
				return;
			}

			T loader = new T();
			loader.compress = compress;
			loader.LoadFromBytes(asset.bytes);
			if (unloadResource)
				Resources.UnloadAsset(asset);
		}
	}
}
