/*
 * Gives a Drawable a pixel canvas: the constructor makes or finds a texture registered in
 * GraphicFactory under a name, and the draw methods paint straight into that texture. A new
 * texture goes into the texture cache and is wrapped in a one-frame GraphicDef covering the whole
 * image, so a Drawable can load it by name. Call Apply after drawing to push the pixel changes
 * out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;

namespace UnityGameEngine.Display
{	
	/// <summary>
	/// A Drawable backed by a texture that can be drawn on.
	/// </summary>
	public class DrawableBitmap 
	{

		/// <summary>
		/// Sizes as passed to the constructor; nothing else in the class reads them, and the draw
		/// methods work on the texture itself.
		/// </summary>
		private int width;
		private int height;

		private Drawable drawable;
		private Texture2D texture;

		public DrawableBitmap(string name, int width, int height)
		{
			this.width = width;
			this.height = height;

			// For example "menu" becomes "menu_drawable_bitmap_texture", and that full name is
			// what the factory is checked for.
			name += "_drawable_bitmap_texture";

			// The name gets a fixed suffix first. If a graphic with that name already exists, as
			// when a scene is reloaded, no new one is made: this bitmap draws on its texture.
			if (!GraphicFactory.Instance.HasGraphicDefByName(name))
			{
				texture = new Texture2D(width, height);
				
				int cacheIndex = GraphicFactory.Instance.AddTextureToCache(texture);

				// The source rect spans the whole texture, so each UV division gives 0 or 1; a
				// 64x32 texture yields uvRect (0,0,1,1).
				Rect textureRect = new Rect(0, 0, texture.width, texture.height);
				Rect uvRect = new Rect(0, 0, 0, 0);
				uvRect.x = textureRect.x / texture.width;
				uvRect.y = textureRect.y / texture.height;
				uvRect.width = textureRect.width / texture.width;
				uvRect.height = textureRect.height / texture.height;
				// When flipping, uvRect.y becomes 1, and textureRect.y works out to 32-0-1-32+1 =
				// 0 for a 64x32 texture, so the pixel rect is unchanged.
				if (Utils.ShouldFlipTextureYCoords) {
					uvRect.y = 1 - uvRect.y;
					textureRect.y = texture.height - textureRect.y - 1 - textureRect.height+1;
				}

				Vector2 pivot = new Vector2(0, 0);
				
				SpriteSequenceDef frame = new SpriteSequenceDef();
				frame.AddFrame(pivot, uvRect, textureRect, cacheIndex, 1.0f);
				List<SpriteSequenceDef> frameList = new List<SpriteSequenceDef>();
				frameList.Add(frame);
				GraphicDef graphicDef = new GraphicDef();
				graphicDef.Loaded(frameList);
				// The name is set before registering, so the next HasGraphicDefByName check with
				// this name takes the reuse branch.
				graphicDef.Name = name;
				GraphicFactory.Instance.AddGraphicDef(graphicDef);
				
				drawable = new Drawable(name);
			}
			else
			{
				// Reads the first frame's texture ID of the first sequence, which is the layout
				// the other branch builds.
				texture = GraphicFactory.Instance.GetTextureByID(GraphicFactory.Instance.GetGraphicDefByName(name).Sequences[0].TextureIDs[0]);
				drawable = new Drawable(name);
			}
		}

		public Drawable Drawable
		{
			get
			{
				return drawable;
			}
		}

		public void DrawCircle(int x, int y, int radius, Color color)
		{
			texture.DrawCircle(x, y, radius, color);
		}

		public void DrawFilledCircle(int x, int y, int radius, Color color)
		{
			texture.DrawFilledCircle(x, y, radius, color);
		}

		public void DrawFilledRectangle(Rect rect, Color color)
		{
			texture.DrawFilledRectangle(rect, color);
		}

		public void DrawLine(Vector2 start, Vector2 end, Color color)
		{
			texture.DrawLine(start, end, color);
		}

		public void DrawRectangle(Rect rect, Color color)
		{
			texture.DrawRectangle(rect, color);
		}

		/// <summary>
		/// Texture2D.Apply uploads the pending pixel changes to the GPU.
		/// </summary>
		public void Apply()
		{
			texture.Apply();
		}
	}


}
