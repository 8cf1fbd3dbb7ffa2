/*
 * Drawable whose image is fetched by URL through the texture manager; when the load callback
 * arrives, the sprite's sequences are replaced by one frame spanning the whole texture.
 */
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class DrawableWebGraphic : Drawable
	{
		public DrawableWebGraphic(string loadFromURL = "")
		{
			if(loadFromURL != string.Empty) LoadFromURL(loadFromURL);
		}
		public void LoadFromURL(string picUrl)
		{
            GraphicFactory.Instance.TextureManager.LoadTextureFromURL(picUrl, Loaded);//With callback
		}
        public void Loaded(int texture_id, Texture2D tex)
        {
            // An id of -1, a null texture or an 8 by 8 texture leaves the sprite unchanged.
            if(texture_id == -1 || tex == null || (tex.width == tex.height && tex.height == 8)) return;
            tex.filterMode = FilterMode.Point;

            SpriteSequenceDef seq = new SpriteSequenceDef();
            seq.AddFrame(new Vector2(0, 0), new Rect(0, 0, 1, 1), new Rect(0, 0, tex.width, tex.height), texture_id, 1);
            sprite.ClearSequences();
            sprite.AddSequence(seq);
            sprite.SetSequence(0, 0);
            sprite.SetFrame(0);

            DirtyFrame = true;
        }
	}
}
