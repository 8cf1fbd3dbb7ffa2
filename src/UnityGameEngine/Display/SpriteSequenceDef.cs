/*
 * Holds the frames of one sprite sequence as parallel lists of texture ID, center point, rect and
 * pixel rect, where index i in each list describes frame i and Length is the frame count.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Display
{
    public class SpriteSequenceDef
	{
		private void init () 
		{
			this.Length = 0;
			this.CenterPoints = new List <Vector2> ();
			this.Rects = new List <Rect> ();
			this.TextureIDs = new List <int> ();
            this.PixelRects = new List<Rect>();
		}

        public SpriteSequenceDef() { this.init(); }
		
		
		public int Length;
		public List<Vector2> CenterPoints;
		public List<Rect> Rects;
		public List<Int32> TextureIDs;
        public List<Rect> PixelRects;

		public float TextureScale = 1;

		public void AddFrame (Vector2 center, Rect rect, Rect pixelRect, Int32 texture_id, float textureScale = 1)
		{
			this.TextureIDs.Add (texture_id);
			this.CenterPoints.Add (center);
			this.Rects.Add (rect);
			this.Length = this.Rects.Count;
            this.PixelRects.Add(pixelRect);
			// Each added frame overwrites TextureScale, so the sequence keeps the scale of its
			// last frame.
			this.TextureScale = textureScale;
		}
	} 

}
