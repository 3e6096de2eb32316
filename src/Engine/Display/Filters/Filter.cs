/*
 * Base class for texture filters, plus the routine that bakes a drawable through a filter list
 * into a cached, named graphic. Each filter supplies a name, the extra width and height it needs
 * around the image, and an in-place ApplyFilter on a texture. ApplyFiltersAndCache renders the
 * drawable once with room for all the extra size. It then runs every filter in list order over
 * that texture and registers the result, reusing any graphic whose name already matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display.Filters
{
    public abstract class Filter
    {
        public abstract string GetName();

		public abstract void ApplyFilter(Texture2D image);

        public virtual int GetAddedWidth()
        {
			return 0;
        }
		public virtual int GetAddedHeight()
        {
			return 0;
        }

        /// <summary>
        /// The cache key includes every filter's name, so the same drawable with different filter
        /// settings yields separate graphics.
        /// </summary>
        public static string ApplyFiltersAndCache(Drawable baseDrawable, List<Filter> filters, string baseName = "")
        {
			string drawableName = "FilterGenerated" + (baseDrawable.Graphic == null ? string.Empty : baseDrawable.Graphic.Name + baseDrawable.Graphic.ID);
            if (baseName != null)
			{
				drawableName += baseName;
			}
            drawableName += "SX" + baseDrawable.ScaleX + "SY" + baseDrawable.ScaleY;

            int addedWidth = 0;
			int addedHeight = 0;

			foreach (Filter filter in filters)
			{
				addedWidth += filter.GetAddedWidth();
				addedHeight += filter.GetAddedHeight();
				drawableName += "_" + filter.GetName();
			}
            
			if(GraphicFactory.Instance.HasGraphicDefByName(drawableName))
			{
				return drawableName;
			}
            
            baseDrawable.SetLayer(10);
			Drawable.Root.addChild(baseDrawable);

			// Half the padding goes on each side; a blur with radius 15 and one iteration adds 30,
			// so the drawable shifts 15 pixels right and down.
			int fixAdjustWidth = addedWidth / 2;
			int fixAdjustHeight = addedHeight / 2;

			Rect drawableRect = baseDrawable.getRect();

			baseDrawable.X = fixAdjustWidth - drawableRect.xMin;
			baseDrawable.Y = fixAdjustHeight - drawableRect.yMin;

			Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
			Drawable.Root.DrawableUpdate(0.0f);

			// Example: a 100x60 drawable with 30 extra pixels each way gives a 130x90 piece and a
			// splitSize of 130.
			int drawableWidth = (int)drawableRect.width + addedWidth;
			int drawableHeight = (int)drawableRect.height + addedHeight;

			// This renders a square texture of at least 128 pixels, large enough for the padded drawable.
			int splitSize = Mathf.Max(128, Mathf.Max(drawableWidth, drawableHeight));

			Texture2D image = Core.GameSettings.Camera.RenderToTexture(1024, splitSize, splitSize);

			// Filters run in list order on the same texture, so each filter sees the previous
			// one's output.
			foreach (Filter filter in filters)
			{
				filter.ApplyFilter(image);
			}

			int atlasID = GraphicFactory.Instance.AddTextureToCache(image);

			Rect pieceRect = new Rect(0, 0, drawableWidth, drawableHeight);
			Rect pieceUVRect = new Rect();

			pieceUVRect.x = pieceRect.x / image.width;
			pieceUVRect.y = pieceRect.y / image.height;
			pieceUVRect.width = pieceRect.width / image.width;
			pieceUVRect.height = pieceRect.height / image.height;

			//Hackiness for flipping of Y coords appropriately.
			if(Utilities.Utils.ShouldFlipTextureYCoords)
            {
                pieceUVRect.y = 1.0f - pieceUVRect.y;
                pieceRect.y = image.height - pieceRect.y - 1.0f - pieceRect.height + 1.0f;
            }

			// The origin adds the padding offset, so the padded image lines up with the original
			// drawable's pivot.
			Vector2 origin = new Vector2(-drawableRect.xMin + fixAdjustWidth, -drawableRect.yMin + fixAdjustHeight);
			SpriteSequenceDef seq = new SpriteSequenceDef();
			seq.AddFrame(origin, pieceUVRect, pieceRect, atlasID);
    
			List<SpriteSequenceDef> sequenceList = new List<SpriteSequenceDef>();
			sequenceList.Add(seq);

			GraphicDef def = new GraphicDef();
			def.Loaded(sequenceList);

			// Detaches the drawable from the root it was attached to for rendering.
			baseDrawable.Parent.removeChild(baseDrawable);

			def.Name = drawableName;
			GraphicFactory.Instance.AddGraphicDef(def);

			Debug.Log("Graphic generated " + drawableName);

			return drawableName;
        }
	}
}
