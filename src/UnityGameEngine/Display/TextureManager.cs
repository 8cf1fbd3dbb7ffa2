/*
 * Gives every cached texture an integer ID, which is its index in cachedTextures. It also keeps
 * lookups from texture to load scale, from name to ID, and from URL to ID. Entries are only ever
 * appended, so IDs do not shift. UnloadGraphicTextures destroys a graphic's textures but leaves
 * their slots in the list. Web-loaded textures are cached by URL, so a URL seen before is answered
 * at once with its existing ID.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Network;

namespace UnityGameEngine.Display
{
	public delegate void TextureLoadedReturn(int textureID, Texture2D texture);

	public class TextureManager
	{
		private List<Texture2D> cachedTextures = new List<Texture2D>();
		private Dictionary<Texture2D,bool> noUnloadTextures = new Dictionary<Texture2D, bool>();

		// allows image name to texture ID conversions
		private Dictionary<String, int> cachedTextureIDByName = new Dictionary<string, int>();
		private Dictionary<int, float> textureScalesByHashCode = new Dictionary<int, float>();

		public TextureManager()
		{
	
		}

		public float GetTextureScale(Texture2D tex)
		{
			// Scales are keyed by the texture's hash code; a texture that was never added reports
			// 1.
			if (textureScalesByHashCode.ContainsKey(tex.GetHashCode()))
			{
				return textureScalesByHashCode[tex.GetHashCode()];
			}
			return 1;
		}

		public Texture2D GetTextureByID(int texture_id)
		{
			// Negative IDs, including the -1 given for failed web loads, and IDs past the end
			// return null.
			if (texture_id < 0 || texture_id >= cachedTextures.Count)
			{
				return null;
			}

			return cachedTextures[texture_id];
		}

		public int AddTextureToCache(Texture2D tex, String name = "", float textureScale = 1, bool allowUnload = true)
		{
			// Adding the same texture object twice throws here, because Dictionary.Add rejects a
			// repeated key.
			textureScalesByHashCode.Add(tex.GetHashCode(), textureScale);
			cachedTextures.Add(tex);
		
			if (name != String.Empty)
			{
				// An empty name is not registered. A name used again points to the newest ID.
				cachedTextureIDByName[name] = cachedTextures.Count-1;
			}

			if (!allowUnload)
			{
				noUnloadTextures[tex] = true;
			}

			return cachedTextures.Count - 1;
		}


		public void UnloadGraphicTextures(GraphicDef def)
		{
			List<Texture2D> texs = new List<Texture2D>();

			// destroy all the graphic def textures
			for (int i = 0; i < def.Sequences.Count; i++)
			{
				for (int j = 0; j < def.Sequences[i].TextureIDs.Count; j++)
				{
					Texture2D tex = GetTextureByID(def.Sequences[i].TextureIDs[j]);
					// The cast tests for a real null reference. The plain == that follows uses
					// Unity's overloaded operator, which also treats a destroyed texture as null,
					// so such a texture is logged and skipped instead of being destroyed again.
					if ((object)tex == null || !noUnloadTextures.ContainsKey(tex))
					{
						if (tex == null)
						{
							UnityEngine.Debug.LogWarning("Got a null texture from ID: " + def.ID + " Name: " + def.Name + " ");
							continue;
						}
						texs.Add(tex);
						MaterialCache.TextureUnloaded(tex);
						GameObject.Destroy(tex);
					}
					else if (noUnloadTextures.ContainsKey(tex))
					{
						UnityEngine.Debug.LogError("Tried to UNLOAD a NO UNLOAD  texture... trace me ID: " + def.ID + " Name: " + def.Name);
					}
					else if (GraphicFactory.Instance.CheckTextureIsUsedStill(tex))
					{
						UnityEngine.Debug.LogError("Texture " + def.Name + " is still in use ");
					}
				}
			}
			if (def.SceneElements != null)
			{
				for (int i = 0; i < def.SceneElements.Count; i++)
				{
					// Child graphics from scene elements are unloaded in turn through the factory.
					GraphicDef childDef = GraphicFactory.Instance.GetGraphicDefByName(def.SceneElements[i].GraphicName);

					GraphicFactory.Instance.UnloadGraphicDef(childDef);
				}
			}

			if (def.SkelAnim != null)
			{
				// Textures from the skeletal animation and from animation-set pieces are
				// destroyed, but they are not added to texs. Only sequence textures get the
				// factory texture-map cleanup at the end.
				List<Texture2D> texsToUnload = def.SkelAnim.GetAllTextures();

				foreach(var tex in texsToUnload)
				{
					MaterialCache.TextureUnloaded(tex);
					GameObject.Destroy(tex);
				}
			}

			if (def.AnimationSetPieces != null)
			{
				// second go around - remove the shared textures wrt animations
				var texsToUnload = new HashSet<Texture2D>();

				foreach (var pieceData in def.AnimationSetPieces.Values)
				{
					texsToUnload.Add(GraphicFactory.Instance.TextureManager.GetTextureByID(pieceData.TextureID));
				}

				foreach(var tex in texsToUnload)
				{
					MaterialCache.TextureUnloaded(tex);
					GameObject.Destroy(tex);
				}
			}

			// remove ourselves from the texturemap in graphicfactory
			foreach (var tex in texs)
			{
				GraphicFactory.Instance.RemoveTextureGraphicDefCheck(tex);
			}


		}
		public Texture2D LoadTexture(String name)
		{
			Texture2D tex;
			// The path is relative to a Resources folder, and the call gives null when no such
			// texture exists.
			tex = Resources.Load("Textures/" + name, typeof(Texture2D)) as Texture2D;
			return tex;
		}

		public void LoadTextureFromURL(string url, TextureLoadedReturn callback)
		{
			if (CachedTextureURLs.ContainsKey(url))
			{
				var texID = CachedTextureURLs[url];
				// On a cache hit, the callback runs at once. On a miss, it runs later when the web
				// request finishes.
				callback(texID, GetTextureByID(texID));
			}
			else
			{
				var web = WebRequest.GetWebRequest();
				web.MakeRequest(url, (reg) => { WebTextureLoaded(reg, callback); });
			}
		}

		public void WebTextureLoaded(WebRequest caller, TextureLoadedReturn callback)
		{
			if (caller.Texture == null)
			{
				// A failed load caches nothing, so a later call for the same URL tries again.
				callback(-1, null);
				return;
			}

			// add the texture, get a texture ID back
			int texID = AddTextureToCache(caller.Texture, String.Empty);

			CachedTextureURLs[caller.URL] = texID;

			callback(texID, caller.Texture);
		}

		Dictionary<string, int> CachedTextureURLs = new Dictionary<string, int>();
	}
}
