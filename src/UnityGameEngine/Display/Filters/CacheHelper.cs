/*
 * Renders a drawable once into a texture and registers the visible part as a named graphic, so
 * later calls that build the same name reuse it. The name joins the drawable's graphic name and
 * ID, baseName and scale. If a graphic by that name exists, the drawable is not touched. Otherwise
 * the drawable goes onto the render-to-texture layer under Root, is shifted so drawableRect starts
 * at the origin, rendered, cut out and detached again.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.Filters
{
	class CacheHelper
	{
		public CacheHelper () { }

        public static string Cache(Drawable baseDrawable, Rect drawableRect, string baseName = "", bool maintainCenterpoint = true)
        {
            string graphicName = "Cached" + (baseDrawable.Graphic != null ? (baseDrawable.Graphic.Name + baseDrawable.Graphic.ID) : string.Empty);

            if (baseName != null) graphicName += baseName;

            graphicName += "SX" + baseDrawable.ScaleX + "SY" + baseDrawable.ScaleY;
            if (GraphicFactory.Instance.HasGraphicDefByName(graphicName)) return graphicName;

            baseDrawable.Layer = OrthoCamera.RenderToTextureLayer;

            //Add it to the display tree and update it
            Drawable.Root.addChild(baseDrawable);
            baseDrawable.X = -drawableRect.xMin;
            baseDrawable.Y = -drawableRect.yMin;
            Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
            Drawable.Root.UpdateTransformsForCache();

            //Render it to a texture
            var textureSize = 128;
            while ((drawableRect.width > textureSize || drawableRect.height > textureSize) && textureSize < 1024) textureSize *= 2;
            // Sizes double from 128 while the rect does not fit, stopping at 1024; a 300 by 90
            // rect gets a 512 texture.
            var renderedTexture = EngineSettings.Default2DCamera.RenderToTexture(1 << OrthoCamera.RenderToTextureLayer, textureSize, textureSize);

            var textureId = GraphicFactory.Instance.AddTextureToCache(renderedTexture, string.Empty, 1f, true);

            //Define the rect we want to get out of the texture
            var rect = new Rect(0, 0, (int)drawableRect.width, (int)drawableRect.height);

            //First is uvs second is actual region
            var graphicRect = new Rect();
            graphicRect.x = rect.x / renderedTexture.width;
            graphicRect.y = rect.y / renderedTexture.height;
            graphicRect.width = rect.width / renderedTexture.width;
            graphicRect.height = rect.height / renderedTexture.height;

            // When flipped, the UV y becomes 1 and the pixel rect moves to the top edge: a 256
            // texture and a 40-high rect give rect.y = 256 - 0 - 1 - 40 + 1 = 216.
            if (Utils.ShouldFlipTextureYCoords)
            {
                graphicRect.y = 1 - graphicRect.y;
                rect.y = renderedTexture.height - rect.y - 1 - rect.height + 1;
            }

            //Load it as a graphic
            var anchorOffset = maintainCenterpoint ? new Vector2(-drawableRect.xMin + 0, -drawableRect.yMin + 0) : new Vector2(0, 0);
            // With maintainCenterpoint, the anchor equals the shift used when rendering, so the
            // graphic keeps the drawable's origin; otherwise the anchor is the cut-out's corner.
            var seq = new SpriteSequenceDef();
            seq.AddFrame(anchorOffset, graphicRect, rect, textureId, 1);
            var sequences = new System.Collections.Generic.List<SpriteSequenceDef>();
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
