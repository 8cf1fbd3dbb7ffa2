/*
 * Keeps a singleton registry of graphic definitions and the loaders that fill it. Defs are grouped
 * into GraphicDefNameSets, which are looked up by name and by positive ID. A lookup that misses
 * creates an unloaded placeholder def, which LoadGraphicDef or GetLoadedGraphicDef then hands to
 * the loader for its asset type. A GraphicLoader gets bytes from a resource or a URL.
 * AddToGraphicFactory caches its textures, shifts its texture IDs, registers its defs and raises
 * OnComplete, where LoaderFinishedLoad settles the requested def's status. Textures are mapped to
 * the defs that use them, so that defs left unreferenced for long enough can be unloaded from
 * UpdateUnreferencedGraphics.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using MiniJSON;
using BestHTTP;
using ICSharpCode.SharpZipLib.GZip;
using UnityGameEngine.Network;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display.AnimationSets;

namespace UnityGameEngine.Display
{
	public class GraphicFactory
	{
		private static volatile GraphicFactory _instance;
		private static object _lock = new object();

		private TextureManager textureManager;

		//Mapping of GraphicDefs
		private Dictionary<string, GraphicDefNameSet> graphicDefsByName = new Dictionary<string, GraphicDefNameSet>();
		/// <summary>
		/// Holds only IDs above 0, and several IDs may point at the same set.
		/// </summary>
		private Dictionary<int, GraphicDefNameSet> graphicDefsByID = new Dictionary<int, GraphicDefNameSet>();
		private List<GraphicDef> graphicDefList = new List<GraphicDef>();

		//Mapping of Graphics to texture elements
		//  Used so unloading knows what graphics use what textures
		private Dictionary<Texture, List<GraphicDef>> graphicsOnTextures = new Dictionary<Texture, List<GraphicDef>>();

		//Unloading none-referenced graphics
		private Dictionary<GraphicDef, float> loadedNoReferenceGraphicsTime = new Dictionary<GraphicDef, float>();
		/// <summary>
		/// Guards UpdateUnreferencedGraphics against re-entry while it is unloading defs.
		/// </summary>
		private bool updating = false;
		/// <summary>
		/// The number of seconds a def may sit in the unreferenced table before it is unloaded: 3 *
		/// 60 = 180.
		/// </summary>
		private float maxTimeUnReferenced = 3.0f * 60.0f; //3 minutes
		/// <summary>
		/// Reused between passes and cleared at the start of each UpdateUnreferencedGraphics pass.
		/// </summary>
		private List<GraphicDef> toUnload = new List<GraphicDef>();

		//Animations
		private Dictionary<string, UnityGameEngine.Display.AnimationSets.AnimationAvatar> avatarAnimationData = new Dictionary<string, AnimationSets.AnimationAvatar>();

		private GraphicFactory ()
		{
			textureManager = new TextureManager();
		}

		public static GraphicFactory Instance
		{
			get 
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
							_instance = new GraphicFactory();
					}
				}
				
				return _instance;
			}
		}

		public TextureManager TextureManager
		{
			get { return textureManager; }
		}

		public Texture2D GetTextureByID(int texture_id)
		{
			return textureManager.GetTextureByID(texture_id);
		}

		public int AddTextureToCache( Texture2D tex, string name="", float textureScale = 1.0f, bool allowUnload = true)
		{
			return textureManager.AddTextureToCache(tex, name, textureScale, allowUnload);
		}

		public float GetTextureScale(Texture2D tex)
		{
			return textureManager.GetTextureScale(tex);
		}

		/// <summary>
		/// A texture's list only grows here; RemoveTextureGraphicDefCheck drops the whole list at
		/// once.
		/// </summary>
		public void AddToTextureLookup(Texture2D texture2D, GraphicDef graphicDef)
		{
			if (!graphicsOnTextures.ContainsKey(texture2D))
			{
				graphicsOnTextures[texture2D] = new List<GraphicDef>();
			}
			graphicsOnTextures[texture2D].Add(graphicDef);
		}

		/// <summary>
		/// A texture counts as used while any def recorded on it has a DrawableRefCount above zero;
		/// a texture that was never recorded reports false.
		/// </summary>
		public bool CheckTextureIsUsedStill( Texture2D texture2D)
		{
			if( !graphicsOnTextures.ContainsKey( texture2D))
				return false;

			foreach( GraphicDef graphicDef in graphicsOnTextures[texture2D])
			{
				if(graphicDef.DrawableRefCount > 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Marks each def on the texture as unloaded unless it never loaded (LoadStatus None), then
		/// forgets the texture's list.
		/// </summary>
		public void RemoveTextureGraphicDefCheck(Texture2D texture)
		{
			if (graphicsOnTextures.ContainsKey(texture))
			{
				foreach (var graphicDef in graphicsOnTextures[texture])
				{
					if( graphicDef.LoadStatus != GraphicDef.LoadState.None)
						graphicDef.Unloaded();
				}
				graphicsOnTextures.Remove(texture);
			}
		}

		/// <summary>
		/// With createIfNotFound, a miss returns a new set. A set for the empty name is never
		/// stored, though, so each such lookup gets a fresh set.
		/// </summary>
		private GraphicDefNameSet GetGraphicName(string name, bool createIfNotFound = false)
		{
			if (graphicDefsByName.ContainsKey(name))
			{
				return graphicDefsByName[name];
			}
			else if( createIfNotFound )
			{
				GraphicDefNameSet nameSet = new GraphicDefNameSet(name);

				if (name != string.Empty)
				{
					graphicDefsByName[name] = nameSet;
				}

				return nameSet;
			}

			return null;
		}

		/// <summary>
		/// On a miss with createIfNotFound, this returns a fresh unnamed set that is not entered in
		/// graphicDefsByID here; AddGraphicDefTo enters it once a def with a positive ID is merged
		/// in.
		/// </summary>
		private GraphicDefNameSet GetGraphicNameByID(int id, bool createIfNotFound = false)
		{
			if (graphicDefsByID.ContainsKey(id))
			{
				return graphicDefsByID[id];
			}
			else if( createIfNotFound )
			{
				GraphicDefNameSet nameSet = new GraphicDefNameSet(string.Empty);

				return nameSet;
			}
			
			return null;
		}

		/// <summary>
		/// Merges a whole set into the stored set of the same name and points each positive ID in
		/// it at that set; unlike AddGraphicDef, it does not add the defs to graphicDefList.
		/// </summary>
		public void AddGraphicName(GraphicDefNameSet toNameSet)
        {
            GraphicDefNameSet nameSet = GetGraphicName(toNameSet.Name, true);
            nameSet.MergeDefs(toNameSet.Defs);
            foreach (GraphicDef def in toNameSet.Defs)
            {
                if (def.ID > 0) // Don't store ID 0 Defs, this is a placeholder
                {
                    graphicDefsByID[def.ID] = nameSet;
                }
            }
        }

		public void AddGraphicDef(GraphicDef graphicDef)
		{
			GraphicDefNameSet nameSet = GetGraphicName(graphicDef.Name, true);
			AddGraphicDefTo(nameSet, graphicDef);
		}

		/// <summary>
		/// Every def passed here goes into graphicDefList, while the ID lookup is set only for IDs
		/// above 0.
		/// </summary>
		private void AddGraphicDefTo(GraphicDefNameSet nameSet, GraphicDef graphicDef)
		{
			nameSet.MergeDef(graphicDef);
			if (graphicDef.ID > 0)
			{
				graphicDefsByID[graphicDef.ID] = nameSet;
			}
			graphicDefList.Add(graphicDef);
		}

		public IEnumerable<GraphicDef> GetAllGraphicsByName(string name)
		{
			if (graphicDefsByName.ContainsKey(name))
			{
				return graphicDefsByName[name].Defs;
			}
			return Enumerable.Empty<GraphicDef>();
		}

		/// <summary>
		/// Placeholders start with LoadStatus None and ID -1 unless an ID is given, so the default
		/// ID is never entered in the ID table.
		/// </summary>
		private GraphicDef AddNewUnloadedGraphicDef(string name="", int id = -1)
        {
            GraphicDefNameSet nameSet = GetGraphicName(name, true);
            return AddNewUnloadedGraphicDef(nameSet, id);
        }
        private GraphicDef AddNewUnloadedGraphicDef(GraphicDefNameSet nameSet, int id = -1)
        {
		    GraphicDef newDef = new GraphicDef();
			newDef.Name = nameSet.Name;
		    newDef.ID = id;
		    newDef.LoadStatus = GraphicDef.LoadState.None;
			AddGraphicDefTo(nameSet, newDef);
		    return newDef;
        }

		public List<GraphicDef> GetGraphicDefList()
		{
			return graphicDefList;
		}

        /// <summary>
        /// Never returns null: if the set for id yields no default-size def, an unloaded
        /// placeholder with this id is created and registered.
        /// </summary>
        public GraphicDef GetGraphicDefByID(int id)
        {
            GraphicDefNameSet nameSet = GetGraphicNameByID(id, true);
            GraphicDef def = nameSet.GetDefaultSize();
            if (def == null)
            {
                def = AddNewUnloadedGraphicDef(nameSet, id);
            }
            return def;
        }

		public GraphicDef GetGraphicDefByName(string name)
		{
			GraphicDefNameSet nameSet = GetGraphicName(name, true);
			GraphicDef def = nameSet.GetDefaultSize();
			if (def == null)
			{
				def = AddNewUnloadedGraphicDef(nameSet);
			}
			return def;
		}

        /// <summary>
        /// Falls back from the best size for width x height to the default size, and finally to a
        /// new unloaded placeholder.
        /// </summary>
        public GraphicDef GetSizedGraphicDefByID(int id, int width, int height)
        {
            GraphicDefNameSet nameSet = GetGraphicNameByID(id, true);
            GraphicDef def = nameSet.GetBestSize(width, height);
            if (def == null)
            {
                def = nameSet.GetDefaultSize();
            }
            if (def == null)
            {
                def = AddNewUnloadedGraphicDef(nameSet, id);
            }
            return def;
        }

		public GraphicDef GetSizedGraphicDefByName(string name, int width, int height)
		{
			GraphicDefNameSet nameSet = GetGraphicName(name, true);
			GraphicDef def = nameSet.GetBestSize(width, height);
			if (def == null)
			{
				def = nameSet.GetDefaultSize();
			}
			if (def == null)
			{
				def = AddNewUnloadedGraphicDef(nameSet);
			}
			return def;
        }

		public bool HasGraphicDefByName(string name)
		{
			return (graphicDefsByName.ContainsKey(name));
		}

		/// <summary>
		/// Loading starts only for defs with a non-empty AssetURL, and an empty URL leaves the def
		/// as it is. An asset type of None or any unlisted type marks the def failed.
		/// </summary>
		public void LoadGraphicDef(GraphicDef def)
		{
			if (def.AssetURL != string.Empty)
			{
				switch (def.AssetType)
				{
					case GraphicDef.ExportType.SpriteSheet:
						LoadFromDef<SpriteSheetLoader>(def);
						break;
					case GraphicDef.ExportType.CachedClip:
                        LoadFromDef<CachedClipLoader>(def);
                        break;
                    case GraphicDef.ExportType.SkelAnim:
                        LoadFromDef<SkeletalAnimationLoader>(def);
                        break;
					case GraphicDef.ExportType.AnimationSet:
						LoadFromDef<AnimationSetLoader>(def);
						break;
					case GraphicDef.ExportType.AnimationPieces:
						LoadFromDef<AnimationPiecesLoader>(def);
						break;
					case GraphicDef.ExportType.Scene:
                        LoadFromDef<SceneLoader>(def);
                        break;
                    case GraphicDef.ExportType.None:
					default:
						def.LoadFailed();
						break;
				}
			}
		}

		/// <summary>
		/// Calls back at once with null for a failed def, or with the def itself if it is loaded.
		/// Otherwise it attaches the callback to OnLoaded, where it detaches itself after its first
		/// call, and then calls LoadGraphicDef.
		/// </summary>
		public void GetLoadedGraphicDef(int id, Action<GraphicDef> callback)
		{
			//Get The Def
			GraphicDef graphicDef = GetGraphicDefByID(id);

			//If the load Failed (Probably Never Started to Load)
			if (graphicDef.LoadStatus == GraphicDef.LoadState.Failed)
			{
				if( callback != null)
					callback(null);
			}
			else if (graphicDef.LoadStatus == GraphicDef.LoadState.Loaded)
			{
				if( callback != null)
					callback(graphicDef);
			} 
			else
			{
				//Add Callback To Load Complete
				if (callback != null)
				{
					GraphicDef.EventHandler handler = null;
					handler = delegate(GraphicDef loadedGraphicDef)
					{
						if (callback != null) callback(loadedGraphicDef);
						loadedGraphicDef.OnLoaded -= handler;
					};
					graphicDef.OnLoaded += handler;
				}

				//Begin The Load (If needed)
				LoadGraphicDef(graphicDef);
			}
		}

		/// <summary>
		/// Unloads the def's textures only when none of them still backs a def with live drawables.
		/// Either way, the def leaves the unreferenced table.
		/// </summary>
		public void UnloadGraphicDef(GraphicDef def)
		{
			bool isReferenced = false;

			for( int seq = 0; seq < def.Sequences.Count; seq++)
			{
				for(int texid = 0; texid < def.Sequences[seq].TextureIDs.Count; texid++)
				{
					Texture2D tex = GetTextureByID( def.Sequences[seq].TextureIDs[texid]);
					
					if( CheckTextureIsUsedStill( tex))
					{
						isReferenced = true;
                        // Setting seq to the count also ends the outer loop, since break only
                        // leaves the inner one.
                        seq = def.Sequences.Count;
						break;
					}

				}
			}

			if( !isReferenced )
			{
				textureManager.UnloadGraphicTextures(def);

				if( def.LoadStatus != GraphicDef.LoadState.None)
					def.Unloaded();

				Debug.Log("Graphic " + def.Name + " unloaded!");
			}

			if (loadedNoReferenceGraphicsTime.ContainsKey(def))
			{
                RemoveUnreferencedGraphicId(def);
			}
		}

		//---------------------------------------------------
		//  Animation Avatar Helper
		//---------------------------------------------------
		public UnityGameEngine.Display.AnimationSets.AnimationSequence GetAnimationAvatarSequence(string avatarName, string animationName)
		{
			if(avatarAnimationData.ContainsKey(avatarName))
				return avatarAnimationData[avatarName].GetSequence(animationName);
			return null;
		}

		/// <summary>
		/// For AnimationSet defs, each info entry holding both "avatar" and "animations" adds one
		/// sequence per animation name to that avatar, with this def as Source and no Sequence yet.
		/// Entries that lack either key are skipped.
		/// </summary>
		public void ProcessGraphicDefAnimationSets(GraphicDef graphicDef )
		{ 
			//Handle Animations
			if( graphicDef.Type == GraphicDef.ExportType.AnimationSet && graphicDef.AvatarAnimationInfo != null)
			{
				foreach( Dictionary<string,object> item in graphicDef.AvatarAnimationInfo)
				{
					if(item.ContainsKey("animations") && item.ContainsKey("avatar"))
					{
						//Get the Names
						string avatarName = item.GetString("avatar");
						List<string> animations = item.ListString("animations", null, true);
						
						//Get/Create the Avatar
						AnimationAvatar avatar = GetAnimationAvatar(avatarName, true);
						
						//Add the Animations
						foreach(string anime in animations)
						{
							AnimationSequence animSeq = new AnimationSequence();
							animSeq.Name = anime;
							animSeq.Sequence = null;
							animSeq.Source = graphicDef;
							
							avatar.AddSequence(animSeq);
						}
						
						//Handle Properties
						if(item.ContainsKey("properties"))
						{
							avatar.AddProperties(item.DictStrObj("properties"));
						}
					}
				}
			}
		}

		//---------------------------------------------------
		// Unloading Unreferenced Graphics
		//---------------------------------------------------
		public void AddUnreferencedGraphicId(GraphicDef graphicDef)
		{
			// Starts the timer at 0 s; a def that is already being timed keeps its current time.
			if (!loadedNoReferenceGraphicsTime.ContainsKey(graphicDef))
			{
				loadedNoReferenceGraphicsTime.Add(graphicDef, 0.0f);
			}
		}

		public void RemoveUnreferencedGraphicId(GraphicDef graphicDef)
		{
			loadedNoReferenceGraphicsTime.Remove(graphicDef);
        }

        /// <summary>
        /// Adds timeElapsed to each timed def and unloads those that reach maxTimeUnReferenced.
        /// Example: a def at 179 s with 2 s elapsed reaches 181 &gt;= 180, so it is unloaded and
        /// the new time is not stored.
        /// </summary>
        public void UpdateUnreferencedGraphics(float timeElapsed)
		{
			if(!updating)
			{
				updating = true;

				toUnload.Clear();
				// Loops over a copy of the keys, because the loop writes to the table.
				List<GraphicDef> loadedList = loadedNoReferenceGraphicsTime.Keys.ToList();
				foreach (var def in loadedList)
				{
					if (loadedNoReferenceGraphicsTime.ContainsKey(def))
					{
						float newTime = loadedNoReferenceGraphicsTime[def] + timeElapsed;
						if (newTime < maxTimeUnReferenced)
						{
							loadedNoReferenceGraphicsTime[def] = newTime;
						}
						else
						{
							toUnload.Add(def);
						}
					}
				}

				if (toUnload.Count > 0)
				{
					foreach (var def in toUnload)
					{
						UnloadGraphicDef(def);
					}
				}

				updating = false;
			}
		}

		//---------------------------------------------------
		// Animation Avatar Helpers
		//---------------------------------------------------
		public AnimationAvatar GetAnimationAvatar(string avatarName, bool createIfNotFound = false)
		{
			if (avatarAnimationData.ContainsKey(avatarName))
			{
				return avatarAnimationData[avatarName];
			}
			else if (createIfNotFound)
			{
				AnimationAvatar avatar = new AnimationAvatar(avatarName);
				avatarAnimationData[avatarName] = avatar;
				return avatar;
			}

			return null;
		}

		//---------------------------------------------------
		// Generalized Loaders Helper
		//---------------------------------------------------
		public void LoadFromResource<T>(string resourceName, bool compress = true, bool allowScale = true, bool allowUnload = true) where T : GraphicLoader, new()
		{
            GraphicLoader loader = (GraphicLoader)new T();
			loader.LoadFromResource(resourceName, compress, allowScale, allowUnload);
		}

		public void LoadFromURL<T>(string url, int version = 1) where T : GraphicLoader, new()
		{
            GraphicLoader loader = (GraphicLoader)new T();
			loader.LoadFromURL(url, version);
		}
		
		/// <summary>
		/// Local defs load through Resources; others load from AssetURL with the def's version and
		/// compression setting. On completion, LoaderFinishedLoad settles the def's status.
		/// </summary>
		public void LoadFromDef<T>(GraphicDef def) where T : GraphicLoader, new()
		{
			T loader = (T)new T();
			loader.OnComplete += delegate(GraphicLoader graphicLoader) {
				LoaderFinishedLoad(loader, def);
			};
			if (def.IsLocalAsset)
			{
				loader.LoadFromResource(def.AssetURL);
			}
			else
			{
				loader.LoadFromURL(def.AssetURL, def.AssetVersion, def.Compress);
			}
		}

		/// <summary>
		/// If def hangs off a different root def, the root is marked loaded when the resource was
		/// found, or failed when it was not, unless it already has that status. def itself fails
		/// unless the loader registered its defs with the factory and one of them has def's name
		/// and size.
		/// </summary>
		protected void LoaderFinishedLoad(GraphicLoader loader, GraphicDef def)
		{
			GraphicDef rootDef = def.RootGraphicDef;

			//Update the root def
			if (def.ID != rootDef.ID)
			{
				if (loader.FoundResource)
				{
					if (rootDef.LoadStatus != GraphicDef.LoadState.Loaded)
					{
						def.RootGraphicDef.LoadedAsAsset();
					}
				}
				else if (rootDef.LoadStatus != GraphicDef.LoadState.Failed)
				{
					def.RootGraphicDef.LoadFailed();
				}
            }
			//Update the def if it doesn't match add it
			if (!loader.AddedToGraphicFactory || !loader.HasAnyDefThatMatches(def))
			{
				def.LoadFailed();
			}
        }

		//---------------------------------------------------
		// UI Font Loading
		//---------------------------------------------------
		
		public BitmapFont GetFont(string name)
		{	
			GraphicDef fontDef = GetGraphicDefByName( name);
			// Falls back to the def named Verdana16 when the requested font is not loaded; the
			// fallback is used whatever its load state.
			if (fontDef == null || fontDef.LoadStatus != GraphicDef.LoadState.Loaded)
			{
				fontDef = GetGraphicDefByName("Verdana16");
			}

			return new BitmapFont(fontDef);
		}
	}

	/// <summary>
	/// LoadFromBytes is an empty virtual hook here. AddToGraphicFactory registers whatever textures
	/// and graphicDefs the loader holds at that point. FoundResource tells LoaderFinishedLoad
	/// whether any bytes were found.
	/// </summary>
	public class GraphicLoader
	{
		public bool FoundResource { get; internal set; }

		public static bool ScaleSpriteTextures = false;

		//Events
		public Action<GraphicLoader> OnComplete;

        /// <summary>
        /// Set by the first AddToGraphicFactory call, which makes later calls do nothing.
        /// </summary>
        private bool addedToFactory = false;
		//Loader Helpers
		protected string graphicNamePrefix = string.Empty;
		protected bool compress = true;

		//---------------------------------------
		// Data Stores
		//---------------------------------------
		
		//Textures Loaded from this Sprite Sheet
		protected List<Texture2D> textures = new List<Texture2D>();

        protected List<byte[]> entries = new List<byte[]>();
        protected List<string> entryNames = new List<string>();

		//Graphic Definitions
		protected List<GraphicDef> graphicDefs = new List<GraphicDef>();

        //Options
        public float textureScale = 1;
		public bool allowScale = true;
        public bool allowUnload = true;

        protected string name = string.Empty;

        public GraphicLoader()
        {
            FoundResource = false;
        }

		public string GraphicNamePrefix
		{
            get { return graphicNamePrefix; }
			set { graphicNamePrefix = value; }
		}

        public bool Compress
        {
            get { return compress; }
            set { compress = value; }
        }

        public bool AddedToGraphicFactory
        {
            get { return addedToFactory; }
        }

        /// <summary>
        /// Caches the textures, offsets the defs' texture IDs and registers the defs, all between
        /// BlockLoadedCallbacks and UnblockLoadedCallbacks, and only then raises OnComplete.
        /// </summary>
        public void AddToGraphicFactory()
        {
            if (addedToFactory)
            {
                return;
            }
            addedToFactory = true;
            GraphicDef.BlockLoadedCallbacks();
            //Add the textures to the texture factory
			//Each texture is Responsible for Notifying the factory that it is Unused
			int minTexID = 9999;
			for (int i = 0; i < textures.Count; i++)
			{
                int tex_id = GraphicFactory.Instance.AddTextureToCache(textures[i], name + "_" + i, textureScale, allowUnload);
                if (i == 0)
                {
                    minTexID = tex_id;
                }
			}

			//We are going to offset the texture positions so we don't load the same textures 
			//  with different graphics (Splits Draw Calls)
			foreach (var def in graphicDefs)
			{
				foreach (var seq in def.Sequences)
				{
					for (int i = 0; i < seq.TextureIDs.Count; i++)
					{
						// Shifts the local texture index by the first texture's cache ID; for
						// example, index 2 becomes 42 when the first texture was cached as 40.
						seq.TextureIDs[i] += minTexID;
					}
				}
                if (def.SkelAnim != null)
                {
                    def.SkelAnim.AddTextureIDOffset(minTexID);
                }
				if (def.AnimationSetPieces != null)
					foreach (var key in def.AnimationSetPieces.Keys.ToList())
					{
					def.AnimationSetPieces[key].AddTextureIDOffset(minTexID);
                }
                GraphicFactory.Instance.AddGraphicDef(def);
			}

            GraphicDef.UnblockLoadedCallbacks();
            if (OnComplete != null)
            {
                OnComplete.Invoke(this);
            }
        }
        
		/// <summary>
		/// Stores the URL as name, which later names the cached textures, and passes BytesReturned
		/// to ResourceLoader as the callback.
		/// </summary>
		public virtual void LoadFromURL(string url, int version = 1, bool compress = true)
        {
            name = url;
            this.compress = compress;

            UnityGameEngine.Network.ResourceLoader.Instance.LoadBytesFromURL(url, version, BytesReturned);
        }

		/// <summary>
		/// A missing TextAsset still reaches LoadFromBytes, with null, and FoundResource stays
		/// false.
		/// </summary>
		public virtual void LoadFromResource(string name, bool compress = true, bool allowScale = true, bool allowUnload = true)
		{
            this.name = name;
            this.compress = compress;
			this.allowScale = allowScale;
            this.allowUnload = allowUnload;

            TextAsset textAsset = Resources.Load(name, typeof(TextAsset)) as TextAsset;
            if (textAsset)
            {
                FoundResource = true;
            }

            LoadFromBytes(textAsset ? textAsset.bytes : null);
        }

        /// <summary>
        /// Null bytes skip LoadFromBytes and raise OnComplete directly. LoaderFinishedLoad
        /// therefore sees FoundResource false and no factory registration.
        /// </summary>
        private void BytesReturned(byte[] bytes)
        {
            if (bytes == null)
            {
                // We don't have any new definitions
                if (OnComplete != null)
                {
                    OnComplete.Invoke(this);
                }
            }
            else
            {
                FoundResource = true;
                LoadFromBytes(bytes);
            }
        }

        public virtual void LoadFromBytes(byte[] bytes)
        {

        }

        /// <summary>
        /// Matches on name and size only; the ID is ignored.
        /// </summary>
        public bool HasAnyDefThatMatches(GraphicDef def)
        {
            foreach (GraphicDef graphicDef in graphicDefs)
            {
                if (graphicDef.Name == def.Name && graphicDef.Size.SizeEquals(def.Size))
                {
                    return true;
                }
            }
            return false;
        }
	}
	
}
