/*
 * Groups the GraphicDefs that share one graphic name, one def per distinct size. ReadData parses
 * the available_sizes list from export_params and builds a GraphicDef for each size from the same
 * data before merging them in. Merging either adds a new def or folds its loaded data into an
 * existing def of equal size, and registers the new def's textures with GraphicFactory against
 * whichever def stays in the list. After merging, Defs is sorted so the default-size def comes
 * first and the rest follow by descending area, which is what GetDefaultSize returns from.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class GraphicDefNameSet
	{
		public string Name;
		public List<GraphicDef> Defs = new List<GraphicDef>();
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="name">The name of the graphic.</param>
		public GraphicDefNameSet(string name)
		{
			Name = name;
		}
		
		/// <summary>
		/// Constructor that will load from a packaged data (de-serialized from JSON)
		/// </summary>
		/// <param name="data">Packaged data</param>
		public GraphicDefNameSet(Dictionary<string, object> data)
		{
			ReadData(data);
		}
		
		/// <summary>
		/// Read the data and merge in a graphic def for each available size
		/// </summary>
		/// <param name="data">Packaged data</param>
		
		public void ReadData(Dictionary<String, object> data)
		{
            if (data.ContainsKey("graphic"))
            {
                String newGraphicName = (String)data["graphic"];
                int lastslashindex = newGraphicName.LastIndexOf('/');
                if (lastslashindex != -1)
                {
                    // Only the part after the last slash is kept; the folder part is dropped here.
                    Name = newGraphicName.Substring(lastslashindex + 1);
                }
                else
                    Name = newGraphicName;
            }

            List<SizingInfo> sizes = new List<SizingInfo>();


            Dictionary<string, object> export_params = new Dictionary<string, object>();
			if(data.ContainsKey("export_params") && !(data["export_params"] is List<object>))
			{
				export_params = SafeRead.DictStrObj(data, "export_params");
                if (export_params.ContainsKey("available_sizes"))
                {
                    // Each entry is either default or WxH, e.g. 256x128 gives Width 256 and Height
                    // 128. Entries that don't split into exactly two parts are skipped, and
                    // int.Parse throws on non-numeric parts.
                    List<string> rawSizes = SafeRead.ListString(export_params, "available_sizes", null, true);
                    foreach (string rawSize in rawSizes)
                    {
                        SizingInfo size = null;
                        if (rawSize == "default")
                        {
                            size = new SizingInfo();
                            size.Default = true;
                            size.Width = -1;
                            size.Height = -1;
                        }
                        else
                        {
                            string[] parts = rawSize.Split('x');
                            if (parts.Length == 2)
                            {
                                size = new SizingInfo();
                                size.Default = false;
                                size.Width = int.Parse(parts[0]);
                                size.Height = int.Parse(parts[1]);
                            }
                        }
                        if (size != null)
                        {
                            sizes.Add(size);
                        }
                    }
                }
            }
            // With no usable sizes a single default size is used, so at least one def is always
            // merged.
            if (sizes.Count == 0)
            {
                sizes.Add(new SizingInfo());
            }
            
            // Each size gets its own GraphicDef read from the same data; Size is set before
            // ReadData, which leaves it alone.
            MergeDefs(sizes.Select(size =>
            {
                var def = new GraphicDef();
                def.Size = size;
                def.ReadData(data);
                return def;
            }));
        }
        /// <summary>
        /// The batch is sorted once at the end instead of after each def.
        /// </summary>
        public void MergeDefs(IEnumerable<GraphicDef> newDefs)
        {
            foreach (var def in newDefs)
            {
                MergeDefInternal(def, sort: false);
            }
            SortDefs();
        }

        public void MergeDef(GraphicDef newDef)
        {
            MergeDefInternal(newDef, sort: true);
        }
        void MergeDefInternal(GraphicDef newDef, bool sort)
        {
            // set defaults for skeletal animations
            GraphicFactory.Instance.ProcessGraphicDefAnimationSets(newDef);
            // merge a def from similar Defs if one exists
            var matchingDef = Defs.FirstOrDefault(def => def.Size.SizeEquals(newDef.Size));
            bool changed = false;
            if (matchingDef == null)
            {
                Defs.Add(newDef);
                changed = true;
            }
            else
            {
                // An ID is copied only when the existing def has no positive one; an existing
                // positive ID is never overwritten.
                if (newDef.ID > 0 && matchingDef.ID <= 0)
                {
                    matchingDef.ID = newDef.ID;
                }
                // Start from scratch if we have a "None" export type
                if (matchingDef.Type == GraphicDef.ExportType.None && matchingDef.AssetID == 0 && matchingDef.LoadStatus != GraphicDef.LoadState.Loaded)
                {
                    // A placeholder (no export type, no AssetID, not loaded) is replaced outright,
                    // and the new def takes its place in Defs.
                    Defs.Remove(matchingDef);
                    Defs.Add(newDef);
                    changed = true;
                }
                else if (newDef.LoadStatus == GraphicDef.LoadState.Loaded)
                {
                    // Only a loaded new def adds data. An unloaded new def that matches a
                    // non-placeholder is dropped, apart from its ID and the texture registration
                    // below.
                    changed = false;

                    // merge additional information
                    if (matchingDef.AdditionalData == null)
                    {
                        matchingDef.AdditionalData = newDef.AdditionalData;
                    }
                    else if (newDef.AdditionalData != null)
                    {
                        matchingDef.AdditionalData.AddRange(newDef.AdditionalData);
                    }

                    if (matchingDef.SceneElements == null)
                    {
                        matchingDef.SceneElements = newDef.SceneElements;
                    }

                    if (matchingDef.Size.Default && matchingDef.Size.Width == -1 && matchingDef.Size.Height == -1)
                    {
                        matchingDef.Size = newDef.Size;
                    }

                    // Only overwrite animation data if we didn't already load it
                    if (matchingDef.LoadStatus != GraphicDef.LoadState.Loaded)
                    {
                        // make update from new graphic definition
                        if (newDef.SkelAnim != null)
                        {
                            // The first non-null of SkelAnim, AnimationSetPieces and Sequences is
                            // passed on, and Loaded fires the existing def's events or holds them
                            // back while callbacks are blocked.
                            matchingDef.Loaded(newDef.SkelAnim);
                        }
                        else if (newDef.AnimationSetPieces != null)
                        {
                            matchingDef.Loaded(newDef.AnimationSetPieces);
                        }
                        else
                        {
                            matchingDef.Loaded(newDef.Sequences);
                        }
                    }
                }
            }

            // merged is the def that stays in Defs: the new one when it was added or replaced the
            // old one, otherwise the existing one. Textures always come from newDef's sequences;
            // e.g. sequences using textures 3 and 7 register both against merged, and IDs for
            // which the factory returns null are skipped.
            var merged = changed ? newDef : matchingDef;
            foreach (var seq in newDef.Sequences)
            {
                foreach (int textureid in seq.TextureIDs)
                {
                    var texture = GraphicFactory.Instance.GetTextureByID(textureid);
                    if (texture != null)
                    {
                        GraphicFactory.Instance.AddToTextureLookup(texture, merged);
                    }
                }
            }

            if (sort)
            {
                SortDefs();
            }
        }
		
		/// <summary>
		/// Default sizes go first and the rest follow by area, largest first; e.g. 512x512 (262144)
		/// sorts before 256x256 (65536). The comparator returns -1 whenever a is default, even
		/// against another default, so the order among several defaults is not fixed.
		/// </summary>
		void SortDefs()
		{
            Defs.Sort((a, b) =>
                {
                    if (a.Size.Default)
                    {
                        return -1;
                    }
                    else if (b.Size.Default)
                    {
                        return 1;
                    }
                    return b.Size.Width * b.Size.Height - a.Size.Width * a.Size.Height;
                });

		}
		
        /// <summary>
        /// After sorting, Defs[0] is a default-size def if there is one, otherwise the largest;
        /// null when the list is empty.
        /// </summary>
        public GraphicDef GetDefaultSize()
        {
            if (Defs.Count > 0)
            {
                return Defs[0];
            }
            return null;
        }

        /// <summary>
        /// Returns null for a -1 request and skips defs without explicit dimensions. Each axis
        /// scores def size divided by requested size, and a ratio below 1 becomes 5 divided by that
        /// ratio, so undersized images score worse than oversized ones. The lowest product wins,
        /// and on a tie the earlier def is kept. E.g. for 100x100, a 200x200 def scores 2*2=4 and a
        /// 50x50 def scores 10*10=100, so 200x200 is chosen; an exact match scores 1.
        /// </summary>
        public GraphicDef GetBestSize(int width, int height)
        {
            if (width == -1 || height == -1)
            {
                return null;
            }

            GraphicDef bestDef = null;
            double bestScore = 0;
            foreach (var newDef in Defs)
            {
                if (newDef.Size.Width == -1 || newDef.Size.Height == -1)
                {
                    continue;
                }

                double score = (double)newDef.Size.Width / (double)width;
                if (score < 1 && score > 0)
                {
                    score = 5.0 / score;
                }
                double heightScore = (double)newDef.Size.Height / (double)height;
                if (heightScore < 1 && heightScore > 0)
                {
                    heightScore = 5.0 / heightScore;
                }
                score = score * heightScore;

                // match image size to supplied width, but use a smaller if one isn't available
                if (bestDef == null || score < bestScore)
                {
                    bestDef = newDef;
                    bestScore = score;
                }
            }

            return bestDef;
        }
	}
}
