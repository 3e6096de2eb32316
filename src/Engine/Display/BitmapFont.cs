/*
 * Lays out text as positioned glyph sprites for a bitmap font. The constructor builds a glyph
 * table from the first sequence of the GraphicDef, stored in a static cache under the def's name.
 * ComputeSprites scans the string into words and passes each one to WordDone. WordDone measures
 * the word, wraps the line through LineDone when needed and places glyphs with AddLineSymbol,
 * which also numbers texture layers. After a call, Sprites, NumLines and GetFontLayers hold that
 * call's results, and the shared parser state is cleared.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Display
{
	public class BitmapFont
	{
		FontInfo                                                 fontInfo;
		GraphicDef                                               def;
		List<Sprite>                                             sprites         = new List<Sprite>();
		/// <summary>
		/// Each glyph texture gets a layer number in order of first use during one layout.
		/// </summary>
		Dictionary<RefPair<int, Texture2D>, int>                 fontLayerByTexture    = new Dictionary<RefPair<int, Texture2D>, int>();
		/// <summary>
		/// The cache is static and keyed by def.Name, so a later def with the same name reuses the
		/// first one's glyphs and line height.
		/// </summary>
		static Dictionary<string, FontInfo>                      fontCache       = new Dictionary<string, FontInfo>();
		int                                                      numLines;

		readonly static int CodepointSpace = 32;
		readonly static int CodepointA     = 97;
		readonly static int CodepointCR    = 13;
		readonly static int CodepointNL    = 10;

		public class Sprite
		{
			public float     x;
			public float     y;
			public Rect      texCoords;
			public int       codepoint;
			/// <summary>
			/// stringIndex is the word's start index plus the glyph's position within the word.
			/// </summary>
			public int       stringIndex;
			public int       Layer      = 0;

			public Sprite( int layer, float x, float y, Rect texCoords, int codepoint, int stringIndex )
			{
				this.Layer       = layer;
				this.x           = x;
				this.y           = y;
				this.texCoords   = texCoords;
				this.codepoint   = codepoint;
				this.stringIndex = stringIndex;
			}
		}

		struct FontInfo
		{
			public float                        LineHeight;
			public Dictionary<int, Glyph>       Glyphs;
		}

		class Glyph
		{
			public Rect              texCoords;
			public Vector2           offset;
			public float             advance;
			public Dictionary<int, int>     kerning;
			public RefPair<int, Texture2D>   Texture;

			/// <summary>
			/// Texture coordinates come from the sequence rect, and the offset comes from its
			/// centre point.
			/// </summary>
			public Glyph( float x, float y, float w, float h, float offsetX, float offsetY, int texture, float advance )
			{
				this.texCoords    = new Rect( x, y, w, h );
				this.offset       = new Vector2( offsetX, offsetY );
				this.kerning      = new Dictionary<int, int>();
				Texture2D tex     = GraphicFactory.Instance.GetTextureByID( texture );
				this.Texture      = new RefPair<int, Texture2D>( texture, tex );
				this.advance      = advance;
			}

			/// <summary>
			/// GetKerning returns 0 when no entry exists for the left codepoint.
			/// </summary>
			public int GetKerning( int leftCodepoint )
			{
				if ( kerning.ContainsKey( leftCodepoint ) )
					return kerning[ leftCodepoint ];
				return 0;
			}
		}

		/// <summary>
		/// Holds the layout cursor for one ComputeSprites call. Clear resets everything except the
		/// Init settings and Index.
		/// </summary>
		class WordParserState
		{
			public float                    TextAreaWidth;
			public string                   Align;
			public float                    LineSpacing;
			public int                      Index;
			public int?                     PrevCodepoint;
			public int                      CurrentLineWidth;
			public List<Sprite>             CurrentLineSprites  = new List<Sprite>();
			public List<int>                CurrentWord         = new List<int>();
			public int                      CurrentWordStartIndex;
			public int?                     LastSpace;
			public float                    CurrentSpriteX;
			public float                    CurrentSpriteY;
			public int                      NumLines;
			public bool                     IsFirstWordOfLine   = true;

			public WordParserState()
			{
				Clear();
			}

			public void Init( float textAreaWidth, string align, float lineSpacing )
			{
				this.TextAreaWidth = textAreaWidth;
				this.Align         = align;
				this.LineSpacing   = lineSpacing;
			}

			public void Clear()
			{
				CurrentLineWidth        = 0;
				PrevCodepoint           = null;
				CurrentWord.Clear();
				CurrentLineSprites.Clear();
				LastSpace               = null;
				CurrentSpriteY          = 0;
				CurrentSpriteX          = 0;
				CurrentWordStartIndex   = 0;
				NumLines                = 0;
				IsFirstWordOfLine       = true;
			}
		}

		public BitmapFont( GraphicDef def )
		{
			this.def = def;
			if ( !fontCache.ContainsKey( def.Name ) )
			{
				Dictionary<int, Glyph>   glyphs = new Dictionary<int, Glyph>();
				float                    lineHeight = 0f;

				if ( def.NumSequences > 0 )
				{
					var sequence         = def.Sequences[ 0 ];
					List<int>                codepoints = null;
					List<int>                advances   = null;

					if ( def.AdditionalData != null )
					{
						// read codepoint-table and that advance-table if we have them, and they have the right size
						if ( def.AdditionalData.ContainsKey( "codepoints" ) )
						{
							codepoints = SafeRead.ListInt( def.AdditionalData, "codepoints", null, true );
							// A table whose length differs from the rect count is dropped so that
							// index i refers to the same glyph in every list.
							if ( codepoints != null && codepoints.Count != sequence.Rects.Count )
								codepoints = null;
						}

						if ( def.AdditionalData.ContainsKey( "advances" ) )
						{
							advances = SafeRead.ListInt( def.AdditionalData, "advances", null, true );
							if ( advances != null && advances.Count != sequence.Rects.Count )
								advances = null;
						}
					}

					for ( int i = 0; i < sequence.Rects.Count; i++ )
					{
						// The advance defaults to the glyph's pixel width.
						int advance = ( ( int ) sequence.PixelRects[ i ].width );
						if ( advances != null )
							advance = advances[ i ];

						// Without a codepoint table, glyph i maps to byte i + 32 through Latin-1,
						// so i = 0 is a space and i = 33 is 'A'.
						int codepoint = codepoints == null ? utf32CodepointFromCP1252( ( byte ) ( i + 32 ) ) : codepoints[ i ];
						// The line height is the largest glyph height minus its centre y, with
						// spaces excluded.
						if ( codepoint != 32 )
							lineHeight = Math.Max( lineHeight, ( sequence.PixelRects[ i ].height - sequence.CenterPoints[ i ].y ) );

						Glyph glyph = new Glyph( sequence.Rects[ i ].x, sequence.Rects[ i ].y, sequence.Rects[ i ].width, sequence.Rects[ i ].height, sequence.CenterPoints[ i ].x, sequence.CenterPoints[ i ].y, sequence.TextureIDs[ i ], advance );
						// Dictionary.Add throws if two glyphs resolve to the same codepoint.
						glyphs.Add( codepoint, glyph );
					}
				}

				if ( def.AdditionalData != null && def.AdditionalData.ContainsKey( "line_height" ) )
				{
					float lineHeightFromData = ( float ) SafeRead.Double( def.AdditionalData, "line_height" );
					// The line height from the data can only raise the measured value.
					if ( lineHeightFromData > lineHeight )
						lineHeight = lineHeightFromData;
				}
				fontCache.Add( def.Name, new FontInfo() {LineHeight=lineHeight, Glyphs=glyphs});
			}
			fontInfo        = fontCache[def.Name];
		}

		public float LineHeight
		{
			get { return fontInfo.LineHeight; }
		}

		public List<BitmapFont.Sprite>   Sprites
		{
			get { return sprites; }
		}

		public RefPair<int, Texture2D>[]   GetFontLayers()
		{
			RefPair <int, Texture2D>[] fontLayers = new RefPair<int, Texture2D>[fontLayerByTexture.Count];
			int  count = 0;
			// The layers are ordered by their assigned numbers, so array index equals
			// Sprite.Layer.
			foreach (KeyValuePair<RefPair<int, Texture2D >, int> kvp in System.Linq.Enumerable.OrderBy(fontLayerByTexture, (kvp) => kvp.Value))
			{
				fontLayers[ count++ ] = kvp.Key;
			}
			return fontLayers;
		}

		public int NumLines
		{
			get { return numLines; }
		}

		static Encoding cp1252 = null;
		static Encoding utf32  = null;
		/// <summary>
		/// Both encodings are created once on first use. The byte is converted through ISO-8859-1
		/// to UTF-32, and the four resulting bytes are read back as an int.
		/// </summary>
		public static int utf32CodepointFromCP1252( byte codepoint )
		{
			if ( cp1252 == null )
				cp1252 = Encoding.GetEncoding( "iso-8859-1" );

			if ( utf32 == null )
				utf32 = Encoding.UTF32;

			byte[] utf32Bytes = Encoding.Convert( cp1252, utf32, new byte[1] {codepoint} );
			int utf32Codepoint = BitConverter.ToInt32( utf32Bytes, 0 );

			return utf32Codepoint;
		}

		/// <summary>
		/// Each codepoint's advance and kerning, chained through prevCodepoint, is truncated to an
		/// int before it is summed.
		/// </summary>
		int GetStringWidth( List<int> word, int? prevCodepoint )
		{
			float totalWidth = 0;
			for ( int i = 0; i < word.Count; i++ )
			{
				int codepoint = word[ i ];
				totalWidth += GetCodepointWidth( codepoint, prevCodepoint );
				prevCodepoint = codepoint;
			}
			return ( int ) totalWidth;
		}

		int GetCodepointWidth( int codepoint, int? prevCodepoint )
		{
			if ( ( !fontInfo.Glyphs.ContainsKey( codepoint ) ) && ( !fontInfo.Glyphs.ContainsKey( CodepointSpace ) ) )
			{
				Debug.LogError( "No valid codepoints!" );
				return 0;
			}
			// A glyph missing from the font falls back to the space glyph; if the font has
			// neither, an error is logged and the width is 0.
			Glyph g = ! fontInfo.Glyphs.ContainsKey( codepoint ) ? fontInfo.Glyphs[ CodepointSpace ] : fontInfo.Glyphs[ codepoint ];
			float adv = g.advance;
			if ( prevCodepoint.HasValue )
				adv += g.GetKerning( prevCodepoint.Value );
			return ( int ) adv;
		}

		static bool IsWhitespace( int codepoint )
		{
			// Only the space character counts as whitespace, so tabs are treated as ordinary word
			// characters.
			return ( codepoint == CodepointSpace );
		}

		static bool IsLineBreak( int codepoint )
		{
			return ( codepoint == CodepointCR || codepoint == CodepointNL );
		}

		static bool IsWordBreak( int codepoint )
		{
			return IsWhitespace( codepoint ) || IsLineBreak( codepoint );
		}


		void WordDone( WordParserState state )
		{
			// compute width of the word
			int wordWidth = 0; 
			int? prev = state.PrevCodepoint;
			// The word's width includes the pending space before it.
			if ( state.LastSpace.HasValue )
			{
				wordWidth += GetCodepointWidth( state.LastSpace.Value, prev );
				prev = state.LastSpace.Value;
			}
			wordWidth += GetStringWidth( state.CurrentWord, prev );

			// if the word is too long and not the first word on this line then wrap the line after the previous word
			if ( state.CurrentLineWidth + wordWidth >= state.TextAreaWidth && !state.IsFirstWordOfLine )
				LineDone( state );

			// add the current word to the current line
			state.CurrentLineWidth += wordWidth;
			int baseIndex = state.CurrentWordStartIndex;
			if ( state.LastSpace.HasValue )
				AddLineSymbol( state, state.LastSpace.Value, baseIndex - 1 );
			for ( int i = 0; i < state.CurrentWord.Count; i++ )
			{
				AddLineSymbol( state, state.CurrentWord[ i ], baseIndex + i );
			}

			// Start a new word
			state.LastSpace = CodepointSpace;
			state.IsFirstWordOfLine = false;
			// Index points at the break character; after a \r\n or a run of spaces it points at
			// the last one skipped, so the next word starts after it.
			state.CurrentWordStartIndex = state.Index + 1;
			state.CurrentWord.Clear();
		}

		void LineDone( WordParserState state )
		{
			// make adjustments for center/right aligned text
			if ( state.Align == "center" )
			{
				// The leftover width is halved and truncated: an area of 200 and a line of 151
				// shift each sprite by 24.
				float extra = ( int ) ( ( state.TextAreaWidth - state.CurrentLineWidth ) / 2 );
				foreach ( Sprite sprite in state.CurrentLineSprites )
				{
					sprite.x += extra;
				}
			}
			if ( state.Align == "right" )
			{
				float extra = ( int )( state.TextAreaWidth - state.CurrentLineWidth );
				foreach ( Sprite sprite in state.CurrentLineSprites )
				{
					sprite.x += extra;
				}
			}

			// Add line sprites to complete list
			sprites.AddRange( state.CurrentLineSprites );

			// Reset for next line
			state.LastSpace         = null;
			state.NumLines++;
			state.CurrentLineWidth  = 0;
			state.CurrentLineSprites.Clear();
			state.CurrentSpriteX    = 0;
			// Lines move down as negative Y; a line height of 24 with spacing 1.5 moves each line
			// by −36.
			state.CurrentSpriteY    += ( int )( -fontInfo.LineHeight * state.LineSpacing );
			state.PrevCodepoint     = null;
			state.IsFirstWordOfLine = true;
		}


		/// <summary>
		/// A space advances the cursor but creates no sprite.
		/// </summary>
		void AddLineSymbol( WordParserState state, int codepoint, int baseIndex )
		{
			if ( ( !fontInfo.Glyphs.ContainsKey( codepoint ) ) && ( !fontInfo.Glyphs.ContainsKey( CodepointSpace ) ) )
			{
				Debug.LogError( "No valid codepoints!" );
				return;
			}
			Glyph g      = ! fontInfo.Glyphs.ContainsKey( codepoint ) ? fontInfo.Glyphs[ CodepointSpace ] : fontInfo.Glyphs[ codepoint ];
			int   layer  = 0;
			if ( fontLayerByTexture.ContainsKey( g.Texture ) )
			{
				layer = fontLayerByTexture[ g.Texture ];
			}
			else
			{
				layer = fontLayerByTexture.Count;
				fontLayerByTexture.Add( g.Texture, layer );
			}

			int kerning = state.PrevCodepoint == null ? 0 : g.GetKerning( state.PrevCodepoint.Value );
			Rect texCoords = g.texCoords;

			// Add symbol to this line
			if ( state.CurrentLineSprites.Count == 0 )
			{
				// The first glyph of a line sits at x = kerning and seeds the cursor with its own
				// offset.x, while later glyphs sit at cursor + kerning − offset.x. A leading space
				// leaves the list empty, so the next glyph still takes this branch.
				if ( codepoint != CodepointSpace )
					state.CurrentLineSprites.Add( new Sprite( layer, kerning, state.CurrentSpriteY + g.offset.y, texCoords, codepoint, baseIndex ) );
				state.CurrentSpriteX = g.offset.x;
			}
			else
			{
				if ( codepoint != CodepointSpace )
					state.CurrentLineSprites.Add( new Sprite( layer, state.CurrentSpriteX + kerning - g.offset.x, state.CurrentSpriteY + g.offset.y, texCoords, codepoint, baseIndex ) );
			}
			state.CurrentSpriteX += g.advance + kerning;
			state.PrevCodepoint = codepoint;
		}

		WordParserState state = new WordParserState();
		public void      ComputeSprites( string text, float textAreaWidth, float textAreaHeight, string align = "left", float lineSpacing = 1.0f )
		{
			state.Init( textAreaWidth, align, lineSpacing );
			// Layers and sprites are cleared first, so each call replaces the previous results.
			fontLayerByTexture.Clear();
			sprites.Clear();

			state.Index = 0;
			while ( state.Index < text.Length )
			{
				// Surrogate pairs are read as one codepoint, and Index then also moves past the
				// low surrogate.
				int codepoint = Char.ConvertToUtf32( text, state.Index );

				if ( IsWordBreak( codepoint ) )
				{
					bool isLinebreak = IsLineBreak( codepoint );
					if ( isLinebreak )
					{
						// A \r\n is also a line break, and doesn't introduce an empty line, so check if that's the case and skip the \n part
						if ( codepoint == CodepointCR && state.Index + 1 < text.Length )
						{
							int next = Char.ConvertToUtf32( text, state.Index + 1 );
							if ( next == CodepointNL )
								state.Index += 1;
						}
					}
					// \n or space is fine, start a new word
					else
					{
						// Skip multiple consecutive whitespaces
						while ( state.Index + 1 < text.Length && IsWhitespace( text[ state.Index + 1 ] ) )
							state.Index += 1;
					}

					// An empty word is still passed to WordDone, so "a\n\nb" produces three lines.
					WordDone( state );
					if ( isLinebreak )
						LineDone( state );
				}
				else
				{
					state.CurrentWord.Add( codepoint );
					// A codepoint above 0xFFFF used two chars, so Index is moved one extra place.
					if ( codepoint > 0xFFFF )
						state.Index++;
				}

				state.Index++;
			}

			// The last word and line are always flushed, so empty text still gives NumLines = 1.
			WordDone( state );
			LineDone( state );
			numLines = state.NumLines;

			// Clear leaves Index as it is, so Index is reset to 0 at the start of each call.
			state.Clear();
		}
	}
}
