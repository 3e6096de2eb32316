using System;
using System.Collections.Generic;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// The component behind each Drawable: one mesh in the GameObject's y-up space, built from
	/// the current frame of a graphic, a coloured box, laid out text, or vertices set by hand.
	/// Whatever the mesh covers is the sprite's rectangle and what it is clicked on. Tint, alpha,
	/// layer and masking are kept for the renderer.
	/// </summary>
	public class SimpleSprite : MonoBehaviour
	{
		public enum MaskedMode
		{
			None,
			Masked,
			Cutout
		}

		private enum Mode
		{
			None,
			Frame,
			Box,
			Text,
			Custom
		}

		public GameObject GameObj;

		private Mode mode = Mode.None;

		private Vector3[] vertices = new Vector3[0];
		private Vector2[] uvs = new Vector2[0];
		private Color[] colors = new Color[0];
		private int[] indices = new int[0];

		private List<SpriteSequenceDef> sequences;
		private int sequence;
		private int frame;
		private float width = -1;
		private float height = -1;
		private Rect nineRect = Drawable.DefaultNineRect;

		private int boxWidth;
		private int boxHeight;
		private Texture2D boxTexture;
		private Color boxTopColor = Color.white;
		private Color boxBottomColor = Color.white;

		private BitmapFont font;
		private string text;
		private string fontName;
		private string align = "left";
		private float lineSpacing = 1f;
		private float textAreaWidth = 10000f;
		private float textAreaHeight = 10000f;
		private Vector2 textDimensions = Vector2.zero;
		private List<BitmapFont.Sprite> glyphs = new List<BitmapFont.Sprite>();
		private Dictionary<int, Color> overrideColors = new Dictionary<int, Color>();
		private List<Drawable> additionalTextLayers = new List<Drawable>();

		private Color tint = Color.white;
		private float alpha = 1f;
		private bool isMask;
		private int maskLayer;
		private MaskedMode maskedMode = MaskedMode.None;

		public bool Additive;
		public bool Greyscale;

		#region Graphic frames
		public void SetSequences(List<SpriteSequenceDef> sequences)
		{
			this.sequences = sequences;
			sequence = 0;
			frame = 0;
			if (sequences != null && sequences.Count > 0)
				mode = Mode.Frame;
			Rebuild();
		}

		/// <summary>
		/// Box, text and hand-made meshes are not graphic frames and stay.
		/// </summary>
		public void ClearSequences()
		{
			sequences = null;
			if (mode == Mode.Frame)
			{
				mode = Mode.None;
				Rebuild();
			}
		}

		public bool Loaded
		{
			get { return sequences != null && sequences.Count > 0; }
		}

		public int NumSequences()
		{
			return sequences == null ? 0 : sequences.Count;
		}

		public int GetSequenceLength(int s)
		{
			if (sequences == null || s < 0 || s >= sequences.Count)
				return 0;
			return sequences[s].NumFrames;
		}

		public void SetSequence(int s, int frame)
		{
			if (s == sequence && frame == this.frame)
				return;
			sequence = s;
			this.frame = frame;
			if (mode == Mode.Frame)
				Rebuild();
		}

		public void SetFrame(int frame)
		{
			if (frame == this.frame)
				return;
			this.frame = frame;
			if (mode == Mode.Frame)
				Rebuild();
		}

		/// <summary>
		/// Setting a size stretches the frame or box to it; the size stays when the graphic
		/// changes.
		/// </summary>
		public float Width
		{
			get { return VerticesRect.width; }
			set
			{
				width = value;
				Rebuild();
			}
		}

		public float Height
		{
			get { return VerticesRect.height; }
			set
			{
				height = value;
				Rebuild();
			}
		}

		/// <summary>
		/// The part of the frame that stretches when it is sized, as fractions of the frame.
		/// </summary>
		public Rect NineRect
		{
			get { return nineRect; }
			set { nineRect = value; }
		}
		#endregion

		#region Boxes
		public void SetAsBox(int width, int height)
		{
			SetAsBox(width, height, Color.white, Color.white);
		}

		public void SetAsBox(int width, int height, Color topColor, Color bottomColor)
		{
			SetAsBox(width, height, null, false, new Rect(), topColor, bottomColor);
		}

		/// <summary>
		/// A box of the size given, coloured from top to bottom, optionally textured and
		/// nine-sliced. With colorBytes the colours are given as 0..255.
		/// </summary>
		public void SetAsBox(int width, int height, Texture2D texture, bool nineSliced, Rect nineRect, Color topColor, Color bottomColor, bool colorBytes = false)
		{
			if (colorBytes)
			{
				topColor = new Color(topColor.r / 255f, topColor.g / 255f, topColor.b / 255f, topColor.a / 255f);
				bottomColor = new Color(bottomColor.r / 255f, bottomColor.g / 255f, bottomColor.b / 255f, bottomColor.a / 255f);
			}
			boxWidth = width;
			boxHeight = height;
			boxTexture = texture;
			if (nineSliced)
				this.nineRect = nineRect;
			boxTopColor = topColor;
			boxBottomColor = bottomColor;
			this.width = -1;
			this.height = -1;
			mode = Mode.Box;
			Rebuild();
		}
		#endregion

		#region Text
		public void SetText(string text, string font, string align, float spacing)
		{
			if (this.font == null || fontName != font)
			{
				this.font = new BitmapFont(GraphicFactory.Instance.GetFontDefByName(font));
				fontName = font;
			}
			this.text = text ?? string.Empty;
			this.align = align;
			lineSpacing = spacing;
			mode = Mode.Text;
			Rebuild();
		}

		/// <summary>
		/// Every glyph is kept in this sprite's own mesh, so there are no extra layers to add.
		/// </summary>
		public List<Drawable> AdditionalTextLayers
		{
			get { return additionalTextLayers; }
		}

		public int NumTextLines
		{
			get { return mode == Mode.Text ? font.NumLines : 0; }
		}

		/// <summary>
		/// Width and height of the laid out text, measured from the text's origin.
		/// </summary>
		public Vector2 TextDimensions
		{
			get { return textDimensions; }
		}

		/// <summary>
		/// Lines wrap at this width; center and right alignment use it too.
		/// </summary>
		public float TextAreaWidth
		{
			get { return textAreaWidth; }
			set
			{
				textAreaWidth = value;
				if (mode == Mode.Text)
					Rebuild();
			}
		}

		public float TextAreaHeight
		{
			get { return textAreaHeight; }
			set { textAreaHeight = value; }
		}

		/// <summary>
		/// Colours the characters from start up to, not including, end. UpdateVertexColors
		/// shows it.
		/// </summary>
		public void ChangeTextRangeColor(int start, int end, Color color)
		{
			for (int i = start; i < end; i++)
				overrideColors[i] = color;
		}

		public void ClearOverrideColors()
		{
			overrideColors.Clear();
		}
		#endregion

		#region Custom meshes
		/// <summary>
		/// Hands out new arrays to fill; RefreshMesh takes them as the mesh.
		/// </summary>
		public void SizeForCustomMesh(int numVerts, int numTris, out Vector3[] verts, out Vector2[] uv, out Color[] vertColors, out int[] tris)
		{
			verts = new Vector3[numVerts];
			uv = new Vector2[numVerts];
			vertColors = new Color[numVerts];
			tris = new int[numTris * 3];
			vertices = verts;
			uvs = uv;
			colors = vertColors;
			indices = tris;
			mode = Mode.Custom;
		}

		public void RefreshMesh()
		{
			mode = Mode.Custom;
		}

		public Vector3[] GetVertices()
		{
			return vertices;
		}

		public void SetVertices(Vector3[] newVertices)
		{
			if (newVertices.Length != vertices.Length)
				Array.Resize(ref colors, newVertices.Length);
			vertices = newVertices;
		}
		#endregion

		#region Colour, layer and masks
		public Color Tint
		{
			get { return tint; }
			set
			{
				tint = value;
				UpdateVertexColors();
			}
		}

		public float Alpha
		{
			get { return alpha; }
			set
			{
				alpha = value;
				UpdateVertexColors();
			}
		}

		/// <summary>
		/// Each vertex takes its own colour (box gradient, text highlight) times the tint, with
		/// the sprite's alpha. Hand-made meshes keep the colours they were given.
		/// </summary>
		public void UpdateVertexColors()
		{
			if (mode == Mode.Custom)
				return;
			for (int i = 0; i < colors.Length; i++)
			{
				Color c = Color.white;
				if (mode == Mode.Box)
					c = (i < 2) ? boxTopColor : boxBottomColor;
				else if (mode == Mode.Text && overrideColors.ContainsKey(glyphs[i / 4].stringIndex))
					c = overrideColors[glyphs[i / 4].stringIndex];
				colors[i] = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a * alpha);
			}
		}

		/// <summary>
		/// The Unity layer, which decides the cameras that see it.
		/// </summary>
		public void SetLayer(int layer)
		{
			gameObject.layer = layer;
		}

		/// <summary>
		/// Layer 1 is the one Drawable masks with unless told otherwise.
		/// </summary>
		public void SetAsMask(int layer = 1)
		{
			isMask = true;
			maskLayer = layer;
		}

		public bool IsMask
		{
			get { return isMask; }
		}

		public void SetMasked(int layer, MaskedMode maskedMode)
		{
			maskLayer = layer;
			this.maskedMode = maskedMode;
		}

		public void Unmask()
		{
			maskedMode = MaskedMode.None;
		}

		public bool IsMasked
		{
			get { return maskedMode != MaskedMode.None; }
		}

		public MaskedMode GetMaskedMode()
		{
			return maskedMode;
		}
		#endregion

		#region Bounds and hit test
		public bool IsRendererEnabled
		{
			get { return vertices.Length > 0; }
		}

		/// <summary>
		/// Bounds of the mesh in the GameObject's y-up space.
		/// </summary>
		public Rect VerticesRect
		{
			get
			{
				if (vertices.Length == 0)
					return new Rect();
				float minX = vertices[0].x, maxX = vertices[0].x, minY = vertices[0].y, maxY = vertices[0].y;
				for (int i = 1; i < vertices.Length; i++)
				{
					minX = Math.Min(minX, vertices[i].x);
					maxX = Math.Max(maxX, vertices[i].x);
					minY = Math.Min(minY, vertices[i].y);
					maxY = Math.Max(maxY, vertices[i].y);
				}
				return new Rect(minX, minY, maxX - minX, maxY - minY);
			}
		}

		/// <summary>
		/// The same bounds in the Drawable's y-down space.
		/// </summary>
		public Rect GetRect()
		{
			Rect r = VerticesRect;
			return new Rect(r.xMin, -r.yMax, r.width, r.height);
		}

		/// <summary>
		/// True when the world point (y up, as the mouse reads) lies on the mesh's bounds as they
		/// sit on screen. An inactive GameObject is not on screen.
		/// </summary>
		public bool InRect(int x, int y)
		{
			if (vertices.Length == 0 || !gameObject.activeInHierarchy)
				return false;
			Rect r = VerticesRect;
			Vector3 a = transform.TransformPoint(new Vector3(r.xMin, r.yMin, 0));
			Vector3 b = transform.TransformPoint(new Vector3(r.xMax, r.yMin, 0));
			Vector3 c = transform.TransformPoint(new Vector3(r.xMin, r.yMax, 0));
			Vector3 d = transform.TransformPoint(new Vector3(r.xMax, r.yMax, 0));
			float minX = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x));
			float maxX = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
			float minY = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
			float maxY = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
			return x >= minX && x <= maxX && y >= minY && y <= maxY;
		}
		#endregion

		public void DestroyGameObject()
		{
			UnityEngine.Object.Destroy(GameObj);
		}

		#region Mesh building
		private void Rebuild()
		{
			textDimensions = Vector2.zero;
			glyphs.Clear();
			switch (mode)
			{
				case Mode.Frame:
					BuildFrame();
					break;
				case Mode.Box:
					SetQuads(1);
					SetQuad(0, new Rect(0, 0, Sized(boxWidth, width), Sized(boxHeight, height)), new Rect(0, 0, 1, 1));
					break;
				case Mode.Text:
					BuildText();
					break;
				case Mode.Custom:
					return;
				default:
					SetQuads(0);
					break;
			}
			UpdateVertexColors();
		}

		private void BuildFrame()
		{
			SpriteSequenceDef seq = sequences[Math.Max(0, Math.Min(sequences.Count - 1, sequence))];
			if (seq.NumFrames == 0)
			{
				SetQuads(0);
				return;
			}
			int f = Math.Max(0, Math.Min(seq.NumFrames - 1, frame));
			Rect pixels = seq.PixelRects[f];
			Vector2 center = seq.CenterPoints[f];
			SetQuads(1);
			SetQuad(0, new Rect(-center.x, -center.y, Sized(pixels.width, width), Sized(pixels.height, height)), seq.Rects[f]);
		}

		private void BuildText()
		{
			font.ComputeSprites(text, textAreaWidth, textAreaHeight, align, lineSpacing);
			RefPair<int, Texture2D>[] layers = font.GetFontLayers();
			glyphs.AddRange(font.Sprites);
			SetQuads(glyphs.Count);
			float maxX = 0, maxY = 0;
			for (int i = 0; i < glyphs.Count; i++)
			{
				BitmapFont.Sprite glyph = glyphs[i];
				Texture2D texture = layers[glyph.Layer].Second;
				float w = texture == null ? 0 : glyph.texCoords.width * texture.width;
				float h = texture == null ? 0 : glyph.texCoords.height * texture.height;
				// Glyph positions are y-up with the first line at 0, so the glyph hangs below y.
				SetQuad(i, new Rect(glyph.x, -glyph.y, w, h), glyph.texCoords);
				maxX = Math.Max(maxX, glyph.x + w);
				maxY = Math.Max(maxY, h - glyph.y);
			}
			textDimensions = new Vector2(maxX, maxY);
		}

		private static float Sized(float natural, float set)
		{
			return set >= 0 ? set : natural;
		}

		private void SetQuads(int count)
		{
			vertices = new Vector3[count * 4];
			uvs = new Vector2[count * 4];
			colors = new Color[count * 4];
			indices = new int[count * 6];
		}

		/// <summary>
		/// One quad for a y-down rectangle: top left, top right, bottom right, bottom left.
		/// </summary>
		private void SetQuad(int quad, Rect r, Rect uv)
		{
			int v = quad * 4;
			vertices[v] = new Vector3(r.xMin, -r.yMin, 0);
			vertices[v + 1] = new Vector3(r.xMax, -r.yMin, 0);
			vertices[v + 2] = new Vector3(r.xMax, -r.yMax, 0);
			vertices[v + 3] = new Vector3(r.xMin, -r.yMax, 0);
			uvs[v] = new Vector2(uv.xMin, uv.yMax);
			uvs[v + 1] = new Vector2(uv.xMax, uv.yMax);
			uvs[v + 2] = new Vector2(uv.xMax, uv.yMin);
			uvs[v + 3] = new Vector2(uv.xMin, uv.yMin);
			int t = quad * 6;
			indices[t] = v;
			indices[t + 1] = v + 1;
			indices[t + 2] = v + 2;
			indices[t + 3] = v;
			indices[t + 4] = v + 2;
			indices[t + 5] = v + 3;
		}
		#endregion
	}
}
