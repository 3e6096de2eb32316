/*
 * Renders a drawable once into a texture and registers the result as a named, single-frame graphic
 * that callers can load by name. The name is built from the source graphic, an optional base name
 * and the scale. If a graphic is already registered under that name, it is returned without
 * rendering again. Rendering temporarily parents the drawable to the root at layer 10 and offsets
 * it so the caller's rect starts at the texture origin. It then forces a sort and update, captures
 * the camera and detaches the drawable.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Engine.Display.Filters
{
    class CacheHelper
    {
        public CacheHelper()
        {

        }

        public static string Cache(Drawable baseDrawable, Rect drawableRect, string baseName = "", bool maintainCenterpoint = true)
        {
            string drawableName = "Cached" + (baseDrawable.Graphic == null ? string.Empty : baseDrawable.Graphic.Name + baseDrawable.Graphic.ID);
            if (baseName != null)
            {
                drawableName += baseName;
            }
            // Scale is part of the key, so the same graphic at another scale gets its own cached
            // image.
            drawableName += "SX" + baseDrawable.ScaleX + "SY" + baseDrawable.ScaleY;

            if (GraphicFactory.Instance.HasGraphicDefByName(drawableName))
            {
                return drawableName;
            }

            baseDrawable.SetLayer(10);
            Drawable.Root.addChild(baseDrawable);

            // Shifting by the rect's minimum places the rect's top-left corner at the texture's
            // 0,0, where the piece rect below begins.
            baseDrawable.X = -drawableRect.xMin;
            baseDrawable.Y = -drawableRect.yMin;

            Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
            Drawable.Root.DrawableUpdate(0.0f);

            // Doubles from 128 until both sides fit, stopping at 1024; for example, a 300x200 rect
            // goes 128, 256, 512.
            int splitSize = 128;
            while ((drawableRect.width > splitSize || drawableRect.height > splitSize) && splitSize < 1024)
            {
                splitSize *= 2;
            }

            Texture2D image = Core.GameSettings.Camera.RenderToTexture(1024, splitSize, splitSize);
            int atlasID = GraphicFactory.Instance.AddTextureToCache(image);

            int drawableWidth = (int)drawableRect.width;
            int drawableHeight = (int)drawableRect.height;

            // The piece covers only the rect's area from the texture origin; the UV rect is that
            // same area as fractions of the texture size.
            Rect pieceRect = new Rect(0, 0, drawableWidth, drawableHeight);
            Rect pieceUVRect = new Rect();

            pieceUVRect.x = pieceRect.x / image.width;
            pieceUVRect.y = pieceRect.y / image.height;
            pieceUVRect.width = pieceRect.width / image.width;
            pieceUVRect.height = pieceRect.height / image.height;

            //Hackiness for flipping of Y coords appropriately.
            if (Utilities.Utils.ShouldFlipTextureYCoords)
            {
                pieceUVRect.y = 1f - pieceUVRect.y;
                pieceRect.y = image.height - pieceRect.y - 1f - pieceRect.height + 1f;
            }

            // With maintainCenterpoint set, the origin reproduces the drawable's own pivot;
            // otherwise the new graphic pivots at its corner.
            Vector2 origin = maintainCenterpoint ? new Vector2(-drawableRect.xMin, -drawableRect.yMin) : new Vector2(0, 0);
            SpriteSequenceDef seq = new SpriteSequenceDef();
            seq.AddFrame(origin, pieceUVRect, pieceRect, atlasID);

            List<SpriteSequenceDef> sequenceList = new List<SpriteSequenceDef>();
            sequenceList.Add(seq);

            GraphicDef def = new GraphicDef();
            def.Loaded(sequenceList);

            // Detaches the drawable from the root it was added to above, after the capture.
            baseDrawable.Parent.removeChild(baseDrawable);

            def.Name = drawableName;
            GraphicFactory.Instance.AddGraphicDef(def);

            Debug.Log("Graphic generated " + drawableName);

            return drawableName;
        }
    }
}
