/*
 * Box-blurs a texture in place, running a horizontal pass and then a vertical pass once per
 * iteration. Each pass reads from a copy of the image and averages a window around every pixel
 * using the shared avg fields. It writes the average back into the image. The filter asks for 2 ×
 * iterations × radius extra pixels each way, so the spread has room inside the texture.
 */
using UnityEngine;

namespace Engine.Display.Filters
{
	public class FilterBlur : Filter
	{
		int radius = 2;
		int iterations = 1;

		/// <summary>
		/// Running sums for one window; ResetPixel, AddPixel and CalcPixel must be called in that
		/// order for each window.
		/// </summary>
		float avgR, avgG, avgB, avgA;
		float blurPixelCount;

        public FilterBlur()
        {
			
        }

		public void Init(int radius = 2, int iterations = 1)
		{
            this.radius = radius;
            this.iterations = iterations;
		}

        public override int GetAddedWidth()
        {
            // For example, radius 15 with one iteration asks for 30 extra pixels.
            return 2 * iterations * radius;
        }
        public override int GetAddedHeight()
        {
            return 2 * iterations * radius;
        }

		public override string GetName()
		{
			return "Blur" + radius + "i" + iterations;
		}

		public override void ApplyFilter(Texture2D image)
		{
			for(int i = 0; i < iterations; ++i)
            {
                BlurImage(image, radius, true); //blur horizontal
                BlurImage(image, radius, false); //blur vertical
            }
		}

		void BlurImage(Texture2D image, int blurSize, bool horizontal)
		{

			// A snapshot of the image, so each pass reads the pre-pass pixels while writing into
			// image.
			Texture2D blurred = new Texture2D(image.width, image.height, TextureFormat.ARGB32, false);
            blurred.SetPixels32(image.GetPixels32());
            blurred.Apply();

			int w = image.width;
			int h = image.height;

			if (horizontal) {
                for(int y = 0; y < h; ++y)
                {
                    for(int x = 0; x < w; ++x)
					{
						ResetPixel();
						// The forward and backward loops both start at x, so pixel x is sampled
						// twice and the count is at least 1, which keeps CalcPixel from dividing
						// by zero.
						for (int ix = x; ix < x + blurSize && ix < w; ix++)
                        {
							AddPixel(blurred.GetPixel(ix, y));
                        }
						for (int ix = x; ix > x - blurSize && ix > 0; ix--)
						{
							AddPixel(blurred.GetPixel(ix, y));
						}
						CalcPixel();
						// Writes overlap across neighbouring x; since x increases, each pixel's
						// final value comes from its own window. Fully opaque pixels keep an alpha
						// of 1.
						for (int ix = x; ix < x + blurSize && ix < w; ix++)
                        {
							image.SetPixel(ix, y, new Color(avgR, avgG, avgB, blurred.GetPixel(ix, y).a != 1.0f ? avgA : 1.0f));
                        }
					}
                }
			} else {
				for (int x = 0; x < w; x++)
				{
					for (int y = 0; y < h; y++)
					{
						ResetPixel();
						for (int iy = y; iy < y + blurSize && iy < h; iy++)
						{
							AddPixel(blurred.GetPixel(x, iy));
						}
						for (int iy = y; iy > y - blurSize && iy > 0; iy--)
						{
							AddPixel(blurred.GetPixel(x, iy));
						}
						CalcPixel();
						for (int iy = y; iy < y + blurSize && iy < h; iy++)
						{
							image.SetPixel(x, iy, new Color(avgR, avgG, avgB, blurred.GetPixel(x, iy).a != 1.0f ? avgA : 1.0f));
						}
					}
				}
			}
			
			image.Apply();
		}

		void AddPixel(Color pixel)
		{
			// Transparent pixels add no colour but still count, pulling averages toward
			// transparent black near edges.
			if(pixel.a > 0.0f)
			{
				avgR = avgR + pixel.r;
				avgG = avgG + pixel.g;
				avgB = avgB + pixel.b;
				avgA = avgA + pixel.a;
			}

			blurPixelCount++;
		}

		void ResetPixel()
		{
			avgR = 0f;
			avgG = 0f;
			avgB = 0f;
			avgA = 0f;
			blurPixelCount = 0;
		}

		void CalcPixel()
		{
			avgR = avgR / blurPixelCount;
			avgG = avgG / blurPixelCount;
			avgB = avgB / blurPixelCount;
			avgA = avgA / blurPixelCount;
		}

    }
}
