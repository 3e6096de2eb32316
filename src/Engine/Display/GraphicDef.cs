using System;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace Engine.Display
{
	/// <summary>
	/// One size of one graphic: what the graphic defines say about it (id, folder and name,
	/// version, asset id, size) and, once loaded, its sequences or skeletal animation. Every
	/// Drawable showing it listens to OnChange, so loading or unloading updates them all.
	/// </summary>
	public class GraphicDef : DataDef
	{
		public enum LoadState
		{
			NotLoaded,
			Loading,
			Loaded,
			Failed
		}

		public enum GraphicType
		{
			None,
			Sequences,
			Skeletal
		}

		public string Name = string.Empty;
		/// <summary>
		/// The path in front of the name, with its trailing slash ("Character/").
		/// </summary>
		public string Folder = string.Empty;
		public int Version;
		public int AssetID;
		public GraphicType Type = GraphicType.None;
		public SizingInfo Size = new SizingInfo();
		public LoadState LoadStatus = LoadState.NotLoaded;
		public List<SpriteSequenceDef> Sequences = new List<SpriteSequenceDef>();
		public SkeletalAnimationClipData SkelAnim;
		/// <summary>
		/// Extra values that came with the loaded graphic (a font's codepoints, advances and line
		/// height). Null when there are none.
		/// </summary>
		public Dictionary<string, object> AdditionalData;
		public int DrawableRefCount;

		public event Action<GraphicDef> OnChange;

		public GraphicDef() : base(null)
		{
		}

		public int NumSequences
		{
			get { return SkelAnim != null ? SkelAnim.Sequences.Count : Sequences.Count; }
		}

		/// <summary>
		/// Reads one entry of the graphic defines. "graphic" holds folder and name
		/// ("Character/Hero_Bush"); "width" and "height", when given, size the default-size def.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("graphic"))
			{
				string graphic = SafeRead.GetString(data, "graphic") ?? string.Empty;
				int lastSlash = graphic.LastIndexOf('/');
				Folder = graphic.Substring(0, lastSlash + 1);
				Name = graphic.Substring(lastSlash + 1);
			}
			if (data.ContainsKey("v"))
				Version = SafeRead.Int(data, "v");
			if (data.ContainsKey("asset_id"))
				AssetID = SafeRead.Int(data, "asset_id");
			if (Size.Default && data.ContainsKey("width") && data.ContainsKey("height"))
			{
				Size.Width = SafeRead.Int(data, "width");
				Size.Height = SafeRead.Int(data, "height");
			}
		}

		public void Loaded(List<SpriteSequenceDef> sequences)
		{
			Sequences = sequences ?? new List<SpriteSequenceDef>();
			SkelAnim = null;
			Type = GraphicType.Sequences;
			LoadStatus = LoadState.Loaded;
			Changed();
		}

		public void Loaded(SkeletalAnimationClipData skelAnim)
		{
			Sequences = new List<SpriteSequenceDef>();
			SkelAnim = skelAnim;
			Type = GraphicType.Skeletal;
			LoadStatus = LoadState.Loaded;
			Changed();
		}

		public void Failed()
		{
			LoadStatus = LoadState.Failed;
			Changed();
		}

		/// <summary>
		/// Drops what was loaded; the definition itself stays, so it can be loaded again.
		/// </summary>
		public void Unload()
		{
			Sequences = new List<SpriteSequenceDef>();
			SkelAnim = null;
			LoadStatus = LoadState.NotLoaded;
			Changed();
		}

		public void AddTextureIDOffset(int offset)
		{
			foreach (SpriteSequenceDef sequence in Sequences)
				sequence.AddTextureIDOffset(offset);
			if (SkelAnim != null)
				SkelAnim.AddTextureIDOffset(offset);
		}

		private void Changed()
		{
			if (OnChange != null)
				OnChange(this);
		}
	}
}
