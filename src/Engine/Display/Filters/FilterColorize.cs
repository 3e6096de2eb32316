/*
 * Recolours every pixel of a texture to one colour while keeping each pixel's alpha, leaving a
 * solid silhouette. Its name encodes the red, green and blue values, so cached results differ per
 * colour.
 */
using UnityEngine;

namespace Engine.Display.Filters
{
	public class FilterColorize : Filter
	{
		private Color color = Color.white;

        public FilterColorize()
        {

        }

		public override string GetName()
		{
			return "Colorizer" + color.r + "g" + color.g + "b" + color.b;
		}

		public void Init(Color color)
		{
            this.color = color;
		}

		public override void ApplyFilter(Texture2D image)
		{
			Color[] pixels = image.GetPixels();
			for(int i = 0; i < pixels.Length; ++i)
            {
				pixels[i].r = color.r;
				pixels[i].g = color.g;
				pixels[i].b = color.b;
            }

			image.SetPixels(pixels);
			image.Apply();
		}

	}
}
