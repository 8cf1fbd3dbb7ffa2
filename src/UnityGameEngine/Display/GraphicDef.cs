/*
 * Describes one graphic asset: where it lives, its export type and size, and the sprite, skeletal,
 * piece or scene data it holds once loaded. ReadData fills the fields from a deserialized
 * dictionary. A def with a nonzero AssetID takes its URL, version, type and local-resource flag
 * from the def with that ID held by GraphicFactory. Loaders pass their data to one of the Loaded
 * overloads, which all end in SetLoaded to fire OnLoaded and OnChange. While BlockLoadedCallbacks
 * has been called more times than UnblockLoadedCallbacks, those events are held back and replayed
 * when the count returns to zero. DrawableRefCount tells GraphicFactory whenever the count moves
 * between zero and nonzero.
 */
using UnityEngine;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;

using UnityGameEngine.Data;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display
{
    /// <summary>
    /// Pixel size of one variant of a graphic; Default with -1 for both dimensions means no
    /// explicit size.
    /// </summary>
    public class SizingInfo
    {
        public bool Default = true;
        public int Width = -1;
        public int Height = -1;

        public SizingInfo()
        {
        }

        /// <summary>
        /// Two sizes match when both are Default, or when width and height are equal whatever their
        /// Default flags are; e.g. a default 100x100 and a non-default 100x100 match.
        /// </summary>
        public bool SizeEquals(SizingInfo other)
        {
            if (Default && other.Default)
            {
                return true;
            }
            if (Width == other.Width && Height == other.Height)
            {
                return true;
            }
            return false;
        }
        public override string ToString()
        {
            return string.Format("{0}x{1}:{2}", Width, Height, Default ? "Default" : "no");
        }
    }

	public class GraphicDef : DataDef
	{
		public enum LoadState
		{
			None,
			Loaded,
			Failed
		}

        public enum ExportType
        {
            None,
            SpriteSheet,
            CachedClip,
            SkelAnim,
            AnimationSet,
            AnimationPieces,
            Scene,
        }
        public delegate void EventHandler(GraphicDef e);
        public static bool RecordRefCountDrops = false;
        /// <summary>
        /// Nesting counter: each BlockLoadedCallbacks adds one and each UnblockLoadedCallbacks
        /// removes one; events are held back while it is above zero.
        /// </summary>
        private static int blockLoadedCallbacks = 0;
        /// <summary>
        /// Defs that finished loading while blocked; being a set, a def loaded twice during one
        /// block is replayed once.
        /// </summary>
        private static HashSet<GraphicDef> needsCallbacks = new HashSet<GraphicDef>();

        public event EventHandler OnChange;
        public event EventHandler OnLoaded;
        public event EventHandler OnUnloaded;

        
		private string name = String.Empty;
        public string Name { get { return this.name; } set { this.name = value; } }
        public string Folder = String.Empty;
        public string FromFile = String.Empty;
        public List<SpriteSequenceDef> Sequences = new List<SpriteSequenceDef>();
        
        public SizingInfo Size = new SizingInfo();

        public SkeletalAnimationClipData SkelAnim;

        public bool Compress = true;

		public List<string> Uses = new List<string>();

        public int Version = 1;

        public List<Dictionary<string, object>> AvatarAnimationInfo;

        public string AvatarName;

        public Dictionary<string, PieceBitmapInfo> AnimationSetPieces;

        public List<SceneLoader.SceneElementData> SceneElements;

        public Dictionary<string, object> AdditionalData;

        // whether or not the asset can be automatically unloadd
        public bool AllowUnload = true;

        private int drawableRefCount = 0;
        /// <summary>
        /// Negative and unchanged values are ignored. When AllowUnload is true, going from 0 to a
        /// positive count removes this def from the factory's unreferenced set and dropping back to
        /// 0 adds it; e.g. 0 to 2 removes, 2 to 1 does nothing, 1 to 0 adds.
        /// </summary>
        public int DrawableRefCount
        {
            get
            {
                return drawableRefCount;
            }
            set
            {
                if (value == drawableRefCount)
                {
                    return;
                }
                if (value < 0)
                {
                    return;
                }
                bool wasRecentlyIndicable = drawableRefCount == 0;
                drawableRefCount = value;
                if (AllowUnload)
                {
                    if (wasRecentlyIndicable && drawableRefCount > 0)
                    {
                        GraphicFactory.Instance.RemoveUnreferencedGraphicId(this);
                    }
                    else if (!wasRecentlyIndicable && drawableRefCount == 0)
                    {
                        GraphicFactory.Instance.AddUnreferencedGraphicId(this);
                    }
                }
            }
        }
        
        public LoadState LoadStatus = LoadState.None;


        public ExportType Type = ExportType.None;
        /// <summary>
        /// Once SkelAnim is set its sequence count is reported instead of the sprite sequences.
        /// </summary>
        public int NumSequences { get { return SkelAnim != null ? SkelAnim.Sequences.Count : this.Sequences.Count; } }


        public GraphicDef()
            :
            base(null)
        {
        }

		/// <summary>
		/// Only keys present in data are applied, so fields not mentioned keep their current
		/// values. graphic_id is read after id, so when both appear graphic_id wins.
		/// </summary>
		public override void ReadData(Dictionary<String, object> data)
		{
			// go through the values we need, then process extra bits.
			// int fields
			if (data.ContainsKey("id"))
			{
				ID = SafeRead.Int(data, "id");
			}

            if (data.ContainsKey("graphic"))
            {
                String newGraphicName = (String)data["graphic"];
                // A path such as a/b/c.png splits into Folder a/b/ (trailing slash kept) and Name
                // c.png; with no slash the whole string becomes Name and Folder keeps its value.
                int lastslashindex = newGraphicName.LastIndexOf('/');
                if (lastslashindex != -1)
                {
                    Folder = newGraphicName.Substring(0, lastslashindex + 1);
                    Name = newGraphicName.Substring(lastslashindex + 1);
                }
                else
                    Name = newGraphicName;
            }

            if (data.ContainsKey("type"))
            {
                var exportTypeVal = SafeRead.Int(data, "type");
                // ExportType.None is passed as the fallback value for ReadEnum.
                Type = ReadEnum<ExportType>(exportTypeVal, ExportType.None);
			}
			// export_params may arrive as a list; only the dictionary form is read.
			if(data.ContainsKey("export_params") && !(data["export_params"] is List<object>))
			{
				var export_params = new Dictionary<string, object>();
				export_params = SafeRead.DictStrObj(data, "export_params");
                if (export_params.ContainsKey("asset_id"))
                {
                    AssetID = SafeRead.Int(export_params, "asset_id");
                }
                if(export_params.ContainsKey("load_from_local_resource"))
                {
                    LoadFromLocalResource = SafeRead.Bool(export_params, "load_from_local_resource");
                }
				if(export_params.ContainsKey("avatar"))
				{
					AvatarName = SafeRead.GetString(export_params, "avatar");
				}
				if(export_params.ContainsKey("avatars"))
				{
					AvatarAnimationInfo = SafeRead.ListDictStrObj(export_params, "avatars");
				}
				if(export_params.ContainsKey("compress"))
				{
					Compress = SafeRead.Bool(export_params, "compress");
				}
				if (export_params.ContainsKey("uses"))
				{
					Uses = SafeRead.ListString(export_params, "uses", null, true);
				}
				
			}
			if(data.ContainsKey("graphic_id"))
			{
				ID = SafeRead.Int(data, "graphic_id");
			}
			if(data.ContainsKey("v"))
            {
                Version = SafeRead.Int(data, "v");
			}
		}

        public int AssetID;

        public bool LoadFromLocalResource;

        /// <summary>
        /// With a nonzero AssetID the flag comes from the def with that ID, which GraphicFactory
        /// must hold; otherwise this def's own flag is used.
        /// </summary>
        public bool IsLocalAsset
        {
            get
            {
                if (AssetID != 0)
                {
                    var baseDef = GraphicFactory.Instance.GetGraphicDefByID(AssetID);
                    return baseDef.LoadFromLocalResource;
                }
                return LoadFromLocalResource;
            }
        }

        /// <summary>
        /// Resolves through AssetID, and the referenced def may resolve further in turn. Local
        /// assets are prefixed with LocalAssetRoot, others with AssetRoot; e.g. Folder ui/ and Name
        /// btn.png give AssetRoot followed by ui/btn.png.
        /// </summary>
        public string AssetURL
        {
            get
            {
                if (AssetID != 0)
                {
                    var baseDef = GraphicFactory.Instance.GetGraphicDefByID(AssetID);
                    return baseDef.AssetURL;
                }

                if (IsLocalAsset)
                {
                    return EngineSettings.LocalAssetRoot + (Folder != string.Empty ? Folder + Name : Name);
                }
                return EngineSettings.AssetRoot + Folder + Name;
            }
        }


        /// <summary>
        /// Follows AssetID one level only; the def returned is not resolved any further.
        /// </summary>
        public GraphicDef RootGraphicDef
        {
            get
            {
                if (AssetID == 0)
                {
                    return this;
                }
                return GraphicFactory.Instance.GetGraphicDefByID(AssetID);
            }
        }

        /// <summary>
        /// Like AssetURL and AssetType, this reads the referenced def when AssetID is nonzero.
        /// </summary>
        public int AssetVersion
        {
            get
            {
                if (AssetID != 0)
                {
                    var baseDef = GraphicFactory.Instance.GetGraphicDefByID(AssetID);
                    return baseDef.Version;
                }
                return Version;
            }
        }

        public ExportType AssetType
        {
            get
            {
                if (AssetID != 0)
                {
                    var baseDef = GraphicFactory.Instance.GetGraphicDefByID(AssetID);
                    return baseDef.Type;
                }
                return Type;
            }
        }
        

        /// <summary>
        /// Unloaded keeps the Failed status, so a def that failed stays marked failed after
        /// unloading.
        /// </summary>
        public void LoadFailed()
        {
            LoadStatus = LoadState.Failed;
            Changed();
        }

        public static void BlockLoadedCallbacks()
        {
            blockLoadedCallbacks += 1;
        }

        /// <summary>
        /// Extra unblocks at zero are ignored. When the last block is released, the pending set is
        /// copied and cleared before replaying, so SetLoaded calls made during the replay can add
        /// to the set without disturbing the loop.
        /// </summary>
        public static void UnblockLoadedCallbacks()
        {
            if (blockLoadedCallbacks > 0)
            {
                blockLoadedCallbacks -= 1;
                if (blockLoadedCallbacks == 0)
                {
                    var needsCallbacksArray = new List<GraphicDef>(needsCallbacks);
                    needsCallbacks.Clear();
                    foreach (var item in needsCallbacksArray.ToList())
                    {
                        item.SetLoaded();
                    }
                }
            }
        }

		public void LoadedAsAsset()
        {
            SetLoaded();
		}

        /// <summary>
        /// Each overload stores only its own kind of data and leaves the other kinds as they were
        /// before marking the def loaded.
        /// </summary>
        public void Loaded(Dictionary<string, PieceBitmapInfo> animationSetPieces)
        {
            AnimationSetPieces = animationSetPieces;
            SetLoaded();
        }

		public void Loaded(SkeletalAnimationClipData skelAnim)
		{
            SkelAnim = skelAnim; 
			SetLoaded();
		}
				
		public void Loaded(List<SpriteSequenceDef> Sequences)
		{
			this.Sequences = Sequences;
			SetLoaded();
		}

        public void Loaded(List<SceneLoader.SceneElementData> sceneElements)
        {
            SceneElements = sceneElements;
            SetLoaded();
        }

		/// <summary>
		/// LoadStatus becomes Loaded at once even while blocked; only the events wait. OnLoaded
		/// fires before OnChange.
		/// </summary>
		protected void SetLoaded() 
		{
			LoadStatus = LoadState.Loaded; 
            if (blockLoadedCallbacks > 0)
            {
                needsCallbacks.Add(this);
            }
            else
            {
                if (OnLoaded != null)
                {
                    OnLoaded(this);
                }
                Changed();
            }
		}


        /// <summary>
        /// Clears sequence, skeletal and piece data but leaves SceneElements and AdditionalData.
        /// NumSequences reads Sequences.Count after SkelAnim is cleared, so Sequences gets an empty
        /// list, not null.
        /// </summary>
        public void Unloaded()
        {
            Sequences = new List<SpriteSequenceDef>();
            SkelAnim = null;
            AnimationSetPieces = null;
            // only set the status to none if we didn't fail to load
            if (LoadStatus != LoadState.Failed)
            {
                LoadStatus = LoadState.None;
            }
            if (OnUnloaded != null)
            {
                OnUnloaded(this);
            }
            Changed();
        }


         public void Changed()
        {
            if (OnChange != null)
            {
                OnChange(this);
            }
        }


         private PieceBitmapInfo asAvatarPiece = null;
         /// <summary>
         /// The result is cached once it is non-null. A sprite sheet uses frame 0 of sequence 0,
         /// with the pixel width and height rounded to ints; a skeletal animation wraps SkelAnim.
         /// Other types, or a sprite sheet with no frames, return null and are tried again on the
         /// next call.
         /// </summary>
         public PieceBitmapInfo GetAsAvatarPiece()
         {
             if(asAvatarPiece != null)
             {
                 return asAvatarPiece;
             }
             if (AssetType == ExportType.SpriteSheet && Sequences.Count > 0 && Sequences[0].Length > 0)
             {
                 var sprite = Sequences[0];
                 asAvatarPiece = new PieceBitmapInfo(sprite.TextureIDs[0], sprite.Rects[0], (int)Math.Round(sprite.PixelRects[0].width), (int)Math.Round(sprite.PixelRects[0].height), sprite.CenterPoints[0]);
             }
             if (AssetType == ExportType.SkelAnim)
             {
                 asAvatarPiece = new PieceBitmapInfo(this.SkelAnim);
             }
             return asAvatarPiece;
         }
	} 
}
