/*
 * Base for image filters, plus the routine that applies a list of them to a drawable's rendered
 * image. Each filter reports a name and an extra width and height. ApplyFiltersAndCache sums the
 * extra size into padding, renders the drawable centered in that padding and runs ApplyFilter on
 * the texture in list order. It stores the result as a named graphic and returns that name
 * directly on later calls that build the same name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.Filters
{
	public abstract class Filter
	{
		protected Filter() { }

        /// <summary>
        /// Part of the cache name, so two filters with different settings need different names or
        /// the first result is reused.
        /// </summary>
        public abstract string GetName();
        public abstract void ApplyFilter(Texture2D image);
        /// <summary>
        /// Padding in pixels to add around the rendered image; zero unless a filter widens the
        /// image.
        /// </summary>
        public virtual int GetAddedWidth() { return 0; }
        public virtual int GetAddedHeight() { return 0; }

        public static string ApplyFiltersAndCache(Drawable baseDrawable, List<Filter> filters, string baseName = "")
        {
            string graphicName = "FilterGenerated" + (baseDrawable.Graphic != null ? (baseDrawable.Graphic.Name + baseDrawable.Graphic.ID) : string.Empty);

            if (baseName != null) graphicName += baseName;

            graphicName += "SX" + baseDrawable.ScaleX + "SY" + baseDrawable.ScaleY;

            int width = 0, height = 0;
            foreach (Filter filter in filters)
            {
                width += filter.GetAddedWidth();
                height += filter.GetAddedHeight();
                // Names are appended in list order, so the same filters in another order form a
                // different name.
                graphicName += "_" + filter.GetName();
            }

            if (GraphicFactory.Instance.HasGraphicDefByName(graphicName)) return graphicName;

            baseDrawable.Layer = OrthoCamera.RenderToTextureLayer;

            //Add it to the display tree and update it
            Drawable.Root.addChild(baseDrawable);
            // Integer division halves the padding before conversion: 30 becomes 15, and 31 also
            // becomes 15.
            float halfLengthX = width / 2;
            float halfLengthY = height / 2;

            var baseBounds = baseDrawable.GetScaledBounds();
            // Shifting by half the padding minus the bounds' minimum puts the bounds' corner at
            // (halfLengthX, halfLengthY), leaving room on each side for the filters to spread
            // into.
            baseDrawable.X = halfLengthX - baseBounds.xMin;
            baseDrawable.Y = halfLengthY - baseBounds.yMin;
            Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
            Drawable.Root.UpdateTransformsForCache();

            //Render it to a texture
            var textureSize = 128;
            while ((baseBounds.width + width > textureSize || baseBounds.height + height > textureSize) && textureSize < 1024) textureSize *= 2;
            // As in CacheHelper: the smallest of 128, 256, 512 or 1024 that holds the bounds plus
            // padding.
            var renderedTexture = EngineSettings.Default2DCamera.RenderToTexture(1 << OrthoCamera.RenderToTextureLayer, textureSize, textureSize);

            // Each filter changes the rendered texture in place, after the previous one and before
            // caching.
            foreach (Filter filter in filters)
            {
                filter.ApplyFilter(renderedTexture);
            }

            var textureId = GraphicFactory.Instance.AddTextureToCache(renderedTexture, string.Empty, 1f, true);

            // The cut-out is the bounds plus the full padding; 100 by 80 bounds with the 30 pixel
            // padding of Init(15, 1) give 130 by 110.
            int newWidth = (int)(baseBounds.width + width);
            int newHeight = (int)(baseBounds.height + height);

            //Define the rect we want to get out of the texture
            var rect = new Rect(0, 0, newWidth, newHeight);

            //First is uvs second is actual region
            var graphicRect = new Rect();
            graphicRect.x = rect.x / renderedTexture.width;
            graphicRect.y = rect.y / renderedTexture.height;
            graphicRect.width = rect.width / renderedTexture.width;
            graphicRect.height = rect.height / renderedTexture.height;

            if (Utils.ShouldFlipTextureYCoords)
            {
                graphicRect.y = 1 - graphicRect.y;
                rect.y = renderedTexture.height - rect.y - 1 - rect.height + 1;
            }

            //Load it as a graphic
            var anchorOffset = new Vector2(-baseBounds.xMin + halfLengthX, -baseBounds.yMin + halfLengthY);
            var seq = new SpriteSequenceDef();
            seq.AddFrame(anchorOffset, graphicRect, rect, textureId, 1);
            var sequences = new List<SpriteSequenceDef>();
            sequences.Add(seq);

            var gd = new GraphicDef();
            gd.Loaded(sequences);

            //Remove the drawable from the display tree
            baseDrawable.Parent.removeChild(baseDrawable);

            //Store the result for future let
            gd.Name = graphicName;
            GraphicFactory.Instance.AddGraphicDef(gd);

            Debug.Log("Graphic generated " + graphicName);

            return graphicName;
        }
    }
}
