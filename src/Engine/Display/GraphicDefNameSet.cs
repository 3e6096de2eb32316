/*
 * Groups the GraphicDefs that share one name, one def per size variant. ReadData reads the name
 * and the sizes listed under the export parameters from a data dictionary. It builds one
 * GraphicDef per size from the same data and merges them in. Merging fills or replaces an existing
 * def of equal size rather than adding a duplicate. After a merge, the list is sorted with
 * default-sized defs first and the rest by area, largest first; GetDefaultSize and GetBestSize
 * rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;

namespace Engine.Display
{
	public class GraphicDefNameSet 
	{
        public string Name;
		public List<GraphicDef> Defs = new List<GraphicDef>();

		public GraphicDefNameSet(string name)
		{
			Name = name;
		}

        public GraphicDefNameSet(Dictionary<string, object> data)
        {
            ReadData(data);
        }

        public void ReadData(Dictionary<string, object> data)
        {
			if(data.ContainsKey("graphic"))
			{
                var graphicName = (string)data["graphic"];
                // Keeps only the text after the last slash, so "ui/icons/star" becomes "star".
                int lastIndexOfSlash = graphicName.LastIndexOf('/');
                if (lastIndexOfSlash != -1)
                    Name = graphicName.Substring(lastIndexOfSlash + 1);
                else
				    Name = graphicName;
			}

			var sizes = new List<SizingInfo>();

			// export_params is read only when it is not a list.
			if(data.ContainsKey("export_params") && !(data ["export_params"] is List<object>) )
			{
				var exportData = new Dictionary<string, object>();

				exportData = SafeRead.DictStrObj(data, "export_params");

                if (exportData.ContainsKey("available_sizes"))
				{
					var availSizes = SafeRead.ListString(exportData, "available_sizes");

					foreach(string sizeMaybe in availSizes)
					{
						SizingInfo availSize = null;
						if (sizeMaybe == "default")
                        {
                            availSize = new SizingInfo();
                            availSize.Default = true;
                            availSize.Width = -1;
                            availSize.Height = -1;
                        }
                        else
                        {
                            // An entry such as "64x32" gives width 64 and height 32. Entries that
                            // do not split into exactly two parts are skipped, and non-numeric
                            // parts make int.Parse throw.
                            string[] size = sizeMaybe.Split(new char[] { 'x' });
                            if (size.Length == 2)
                            {
                                availSize = new SizingInfo();
                                availSize.Default = false;
                                availSize.Width = int.Parse(size[0]);
                                availSize.Height = int.Parse(size[1]);
                            }
                        }

						if (availSize != null)
							sizes.Add(availSize);

					}
				}
			}

			// If I have nothing else, add the Default sized GraphicDef
			if(sizes.Count == 0)
				sizes.Add(new SizingInfo());
			
			// Every size gets its own GraphicDef read from the same data, differing only in Size.
			MergeDefs(sizes.Select (size => {
			    var def = new GraphicDef();
			    def.Size = size;
			    def.ReadData(data);
			    return def;
			}));
			
        }

		// Merges a cluster of defs
		// Note: This aggregates defaults...
		// If there are multiple existing defaults... They don't get removed ):
		public void MergeDefs(IEnumerable<GraphicDef> newDefs) {
			foreach (GraphicDef newDef in newDefs) {
                MergeDefInternal(newDef, false);
            }
			// Then do the sort.
            SortDefs();
		}
		public void MergeDef(GraphicDef newDef) {
            MergeDefInternal(newDef, true);
		}
        
		private void MergeDefInternal(GraphicDef newDef, bool sort) {
			// Matches by SizeEquals, so any two default sizes count as the same slot.
			GraphicDef existingDef = Defs.FirstOrDefault(def => def.Size.SizeEquals(newDef.Size));
			if (existingDef == null) {
                Defs.Add(newDef);
            } else {
                // Post load
                if (newDef.ID > 0 && existingDef.ID <= 0)
                {
                    existingDef.ID = newDef.ID;
                }
                // Swap with empty old def
                if (existingDef.Type == GraphicDef.GraphicType.None && existingDef.AssetID == 0 && existingDef.LoadStatus != GraphicDef.LoadState.Loaded)
                {
                    Defs.Remove(existingDef);
                    Defs.Add(newDef);
                }else if(newDef.LoadStatus == GraphicDef.LoadState.Loaded)
                {
                    if (existingDef.AdditionalData == null)
                    {
                        existingDef.AdditionalData = newDef.AdditionalData;
                    }
                    else if (newDef.AdditionalData != null)
                    {
                        existingDef.AdditionalData.AddRange(newDef.AdditionalData);
                    }
                    if (existingDef.Size.Default)
                    {
                        if (existingDef.Size.Width == -1 && existingDef.Size.Height == -1)
                        {
                            existingDef.Size = newDef.Size;
                        }
                    }
                    if (existingDef.LoadStatus != GraphicDef.LoadState.Loaded)
                    {
                        if (newDef.SkelAnim != null)
                        {
                            existingDef.Loaded(newDef.SkelAnim);
                        }
                        else
                        {
                            existingDef.Loaded(newDef.Sequences);
                        }
                    }
                }
            }
			
			if(sort)
				SortDefs();
		}


		private void SortDefs() {
			// Defaults sort before non-defaults; two non-defaults compare by area, so the larger
			// comes first, for example 200x200 before 64x64.
			Defs.Sort((a, b) => {
				if (!a.Size.Default) {
				if (!b.Size.Default) {
						return b.Size.Width*b.Size.Height - a.Size.Width*a.Size.Height;
					}
					return 1;
				}
				return -1;
			});
		}

		/// <summary>
		/// Returns the first def, which after a merge is default-sized whenever one exists; returns
		/// null when the list is empty.
		/// </summary>
		public GraphicDef GetDefaultSize() {
			if(Defs.Count > 0)
				return Defs[0];
			return null;
		}

		// This works on the idea of "magnification"
		public GraphicDef GetBestSize(int width, int height) {
			// Scores each def as the product of its width and height ratios to the request,
			// replacing any ratio below 1 with 5 divided by it; the lowest score wins. For a
			// 100x100 request, 100x100 scores 1, 200x200 scores 4 and 50x50 scores 10 × 10 = 100.
			// Defs with a -1 side are skipped, and a -1 request returns null.
			if (width == -1 || height == -1)
				return null;
			GraphicDef bestDef = null;
			double bestMag = 0;

			foreach(GraphicDef def in Defs) {
				if (def.Size.Width == -1 || def.Size.Height == -1)
					continue;

				double aspect1 = (((double)def.Size.Width) / width);
				if (aspect1 < 1.0 && aspect1 > 0.0)
                    aspect1 = 5.0 / aspect1;
				double aspect2 = (((double)def.Size.Height) / height);
                if (aspect2 < 1.0 && aspect2 > 0.0)
                    aspect2 = 5.0 / aspect2;
				double mag = aspect1 * aspect2;
                if (bestDef == null || mag < bestMag) {
					bestDef = def;
					bestMag = mag;
				}
			}

			return bestDef;
		}
	}


	public class SizingInfo {
		public bool Default = true;
		public int Width = -1;
		public int Height = -1;

		public SizingInfo() {
		}

		/// <summary>
		/// Two defaults are equal whatever their sizes; otherwise width and height must both match.
		/// </summary>
		public bool SizeEquals(SizingInfo other) {
			if (Default && other.Default)
				return true;
			if (Width == other.Width && Height == other.Height)
				return true;
			return false;
		}
	}
}
