/*
 * Coordinates render-to-texture effects on drawables. A single shared handler tracks which effect
 * sets are active, lends out Unity layer numbers and pools RenderTextures by size. Each LiveEffect
 * renders its target into those textures and shows the result on a replacement sprite. A drawable
 * drives an effect through Update or UpdateAsBake: textures are sized through the handler, the
 * target is rendered with the shared 2D camera, the effect's materials run as blit passes, and the
 * last material is put on the replacement. The handler's PostUpdate then lets active sets adjust
 * their replacements and deactivates those that report themselves done, while ShaderProperty
 * subclasses push a value to a material only after it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.LiveEffects
{
    /// <summary>
    /// A singleton class for handling LiveEffects.
    /// Manages keeping track of which effect can be played simultaneously, as well as other optimizations.
    /// </summary>
    public class LiveEffectHandler
    {
        /// <summary>
        /// Created lazily under _lock. It is volatile so that a thread reading it outside the lock
        /// sees a fully constructed handler.
        /// </summary>
        private static volatile LiveEffectHandler _instance;
        private static object _lock = new object();

        /// <summary>
        /// The constructor reserves this layer, so GetNewLayerSet never lends it out. Render always
        /// includes it in the camera culling mask, and finished replacements are moved onto it.
        /// </summary>
        public static readonly int InnerEffectLayer = 11;

        /// <summary>
        /// PostUpdate walks this list every frame.
        /// </summary>
        private List<Drawable.LiveEffectSet> activeEffectSets = new List<Drawable.LiveEffectSet>();

        /// <summary>
        /// Layers from 1 to 31 that GetNewLayerSet has currently lent out, keyed by layer number.
        /// An entry is released only by ReturnLayerSet with that same LayerSet.
        /// </summary>
        private Dictionary<int, LayerSet> usedLayers = new Dictionary<int, LayerSet>();

        /// <summary>
        /// Layers that GetNewLayerSet must skip. The constructor seeds it and
        /// SetUnityLayerAlreadyInUse adds to it; nothing here removes entries.
        /// </summary>
        private HashSet<int> alreadyUsedLayers = new HashSet<int>();

        /// <summary>
        /// Returns the singleton instance of the effect handler.
        /// </summary>
        public static LiveEffectHandler Instance
        {
            get
            {
                // The outer check avoids taking the lock once the instance exists. The inner check
                // stops two threads that both saw null from each building a handler.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LiveEffectHandler();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain a handler. The two layers effects render
        /// through are reserved before any layer can be lent.
        /// </summary>
        private LiveEffectHandler()
        {
            SetUnityLayerAlreadyInUse(OrthoCamera.RenderToTextureLayer);
            SetUnityLayerAlreadyInUse(InnerEffectLayer);
        }

        /// <summary>
        /// A set already in the list is ignored, so PostUpdate processes it once per frame however
        /// often it is added.
        /// </summary>
        public void AddLiveEffectSet(Drawable.LiveEffectSet effectSet)
        {
            if (!activeEffectSets.Contains(effectSet))
            {
                activeEffectSets.Add(effectSet);
            }
        }

        /// <summary>
        /// Removing a set that is not in the list does nothing.
        /// </summary>
        public void RemoveLiveEffectSet(Drawable.LiveEffectSet effectSet)
        {
            if (activeEffectSets.Contains(effectSet))
            {
                activeEffectSets.Remove(effectSet);
            }
        }

        /// <summary>
        /// Builds a label from the drawable's name followed by up to four ancestor names, for the
        /// L-key dump. For example, "a" with parent "b", grandparent "c" and no further ancestor
        /// gives "a(&lt;-b&lt;-c)". With no parent the label is just "a".
        /// </summary>
        private string GetDrawableDebug(Drawable d)
        {
            string output = d.GetGameObjectName();
            int k = 0;
            for (; k < 4; k++)
            {
                d = d.Parent;
                if (d == null) break;
                if (k == 0) output += "(";
                output += "<-" + d.GetGameObjectName();
            }
            if (k > 0) output += ")";
            return output;
        }

        /// <summary>
        /// Marks a layer as reserved so that GetNewLayerSet skips it. Adding the same layer twice
        /// keeps one entry, and reserving a layer that is already lent does not take it back.
        /// </summary>
        public void SetUnityLayerAlreadyInUse(int layer)
        {
            alreadyUsedLayers.Add(layer);
        }

        /// <summary>
        /// Lends the lowest layer from 1 to 31 that is neither reserved nor lent, records it, and
        /// returns it with liveEffects attached; layer 0 is never considered. For example, if 1 and
        /// 2 are lent and 3 is free, the call returns 3. When none is free, a warning with the
        /// caller's debug text is logged and an unrecorded LayerSet on 31 is returned without
        /// LiveEffects. ReturnLayerSet then returns false for it.
        /// </summary>
        public LayerSet GetNewLayerSet(Drawable.LiveEffectSet liveEffects, string debug)
        {
            for (int i = 1; i <= 31; i++)
            {
                if (alreadyUsedLayers.Contains(i))
                    continue;

                if (!usedLayers.ContainsKey(i))
                {
                    var set = new LayerSet() { Layer = i, LiveEffects = liveEffects };
                    usedLayers[i] = set;
                    return set;
                }
            }
            Debug.LogWarning("Couldn't find a new LayerSet!     (" + debug + ")");
            return new LayerSet() { Layer = 31 };
        }

        /// <summary>
        /// Frees the layer only when the entry stored for that layer is this same set. Any other
        /// set returns false and leaves the current holder's layer untouched.
        /// </summary>
        public bool ReturnLayerSet(LayerSet set)
        {
            if (usedLayers.ContainsKey(set.Layer) && usedLayers[set.Layer] == set)
            {
                usedLayers.Remove(set.Layer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called by Drawable.Update() to update the live effect handler,
        /// possibly enabling/disabling drawable objects.
        /// </summary>
        /// <param name="timeElapsed">The time since the last frame.</param>
        public void PostUpdate(float timeElapsed)
        {
            // Each active set first updates its replacement objects and is then asked whether it
            // should stop; a stopping set is deactivated in the same pass.
            for (int i = 0; i < activeEffectSets.Count; i++)
            {
                activeEffectSets[i].SetReplacementObjectStates();
                if (activeEffectSets[i].CheckShouldBecomeInactive())
                {
                    activeEffectSets[i].Deactivate();
                    // Stepping back means the set that shifts into index i, once the deactivated
                    // set leaves activeEffectSets, is not skipped.
                    i--;
                }
            }

            // Frame time accumulates until it passes 15 seconds. The timer then resets to zero, so
            // at most one clean happens per call.
            texCleanTime += timeElapsed;
            if (texCleanTime > 15f)
            {
                texCleanTime = 0;
                CleanTextures();
            }

            // Pressing L logs each lent layer and each active set, with the owner's ancestry,
            // layer number, last update frame and each effect's replacement state.
            if (Input.GetKeyDown(KeyCode.L))
            {
                string output = "LiveEffect LayerSet Debug Output:";
                foreach (LayerSet set in usedLayers.Values)
                {
                    output += "\n  " + GetDrawableDebug(set.Owner) + " (" + set.Layer + "," + set.LiveEffects.LastUpdateFrame + ") (";
                    // effects starts empty and becomes ", " after the first name, so the names are
                    // separated by commas with no leading comma.
                    string effects = String.Empty;
                    foreach (LiveEffect effect in set.Owner.AllLiveEffects)
                    {
                        output += effects + effect.GetType().Name + "(" + (effect.ReplacementActive ? "active" : "not active") + ")";
                        effects = ", ";
                    }
                    output += ")";
                }

                output += "\nLiveEffect Active Effects Output:";
                foreach (Drawable.LiveEffectSet set in activeEffectSets)
                {
                    output += "\n  " + GetDrawableDebug(set.Owner) + " (" + set.CachedLayer + "," + set.LastUpdateFrame + ") (";
                    string effects = String.Empty;
                    foreach (LiveEffect effect in set.Owner.AllLiveEffects)
                    {
                        output += effects + effect.GetType().Name + "(" + (effect.ReplacementActive ? "active" : "not active") + ")";
                        effects = ", ";
                    }
                    output += ")";
                }

                output += "\nDrawable Frame: " + Drawable.FrameCounter;

                output += "\n\n";
                Debug.LogError(output);
            }
        }

        #region RenderTexture management

        /// <summary>
        /// Pooled texture sides are rounded up to multiples of this value; see GetTexSize.
        /// </summary>
        public static readonly int TexBaseSize = 128;

        /// <summary>
        /// Textures handed out by GetNewRenderTexture and not yet returned or detached. Only
        /// GetTextureDebugInfo reads this set.
        /// </summary>
        private HashSet<RenderTexture> inUseTextures = new HashSet<RenderTexture>();

        /// <summary>
        /// One pool per texture size, keyed by width and height as a Vector2. A pool is created on
        /// the first request for its size and is never removed.
        /// </summary>
        private Dictionary<Vector2, ObjectPool<RenderTexture, int, int, int>> texturePools = new Dictionary<Vector2, ObjectPool<RenderTexture, int, int, int>>();

        /// <summary>
        /// Seconds accumulated by PostUpdate since the last CleanTextures call.
        /// </summary>
        private float texCleanTime = 0;
        /// <summary>
        /// Destroys idle pooled textures; in-use textures are untouched. The loop bound
        /// Math.Ceiling(pool.Available * 0.5) is re-read after each removal while Available drops.
        /// With 4 idle textures it destroys 2, with 6 it destroys 2, with 9 it destroys 3, and a
        /// single idle texture is destroyed.
        /// </summary>
        private void CleanTextures()
        {
            foreach (var pool in texturePools.Values)
            {
                for (int i = 0; i < Math.Ceiling(pool.Available * 0.5); i++)
                {
                    RenderTexture tex = pool.RemoveAvailable();
                    GameObject.Destroy(tex);
                }
            }
        }

        /// <summary>
        /// Rounds each side up to the next multiple of TexBaseSize so that nearby sizes share a
        /// pool. For example, 130 by 60 becomes 256 by 128, and an exact 128 stays 128; a zero side
        /// stays 0.
        /// </summary>
        public Vector2 GetTexSize(float minWidth, float minHeight)
        {
            int w = TexBaseSize * (int)Math.Ceiling(minWidth / TexBaseSize);
            int h = TexBaseSize * (int)Math.Ceiling(minHeight / TexBaseSize);

            return new Vector2(w, h);
        }

        /// <summary>
        /// Creates the pool for this size on first use, then takes a texture from it. The pool
        /// receives width, height and 24, the same values the Unique path passes to the
        /// RenderTexture constructor. The texture is clamped and counted as in use until it is
        /// returned or detached.
        /// </summary>
        public RenderTexture GetNewRenderTexture(Vector2 texSize)
        {
            if (!texturePools.ContainsKey(texSize))
            {
                texturePools[texSize] = new ObjectPool<RenderTexture, int, int, int>();
            }
            RenderTexture tex = texturePools[texSize].GetNextObject((int)texSize.x, (int)texSize.y, 24);
            tex.wrapMode = TextureWrapMode.Clamp;

            inUseTextures.Add(tex);

            return tex;
        }

        /// <summary>
        /// The pool is looked up by the texture's actual width and height. A size with no pool gets
        /// its texture destroyed instead of kept.
        /// </summary>
        public void ReturnTexture(RenderTexture tex)
        {
            inUseTextures.Remove(tex);

            Vector2 size = new Vector2(tex.width, tex.height);
            if (texturePools.ContainsKey(size))
            {
                texturePools[size].ReturnObject(tex);
            }
            else
            {
                GameObject.Destroy(tex);
            }
        }

        /// <summary>
        /// Detaches a pooled texture so the caller keeps it. It is returned to its pool and then at
        /// once removed from the available items, which keeps it out of both in-use counting and
        /// reuse without destroying it. A size with no pool is only dropped from the in-use set.
        /// </summary>
        public void RemoveTextureFromPools(RenderTexture tex)
        {
            inUseTextures.Remove(tex);

            Vector2 size = new Vector2(tex.width, tex.height);
            if (texturePools.ContainsKey(size))
            {
                texturePools[size].ReturnObject(tex);
                texturePools[size].RemoveAvailable(tex);
            }
        }

        private string TexListDesc(IEnumerable<RenderTexture> list)
        {
            // Formats the count, then the sum of width times height times 7.0 over all textures,
            // divided by 1024 times 1024 and labelled MB.
            return list.Count() + " (" + list.Sum(t => t.width * t.height * 7.0) / (1024 * 1024) + "MB)";
        }

        private string TexListDesc(Vector2 size, int count)
        {
            // Wraps one size and count as a single pair so the pair overload can format it.
            return TexListDesc(new Pair<Vector2, int>(size, count).ToSingleEnumerable());
        }

        private string TexListDesc(IEnumerable<Pair<Vector2, int>> list)
        {
            // Sums the counts, and multiplies each size's area times 7.0 by its count before
            // dividing as above.
            return list.Sum(p => p.Second) + " (" + list.Sum(p => p.First.x * p.First.y * 7.0 * p.Second) / (1024 * 1024) + "MB)";
        }

        /// <summary>
        /// Returns a report of in-use against idle pooled textures: the totals first, then one line
        /// per size seen in either group, then a grand total.
        /// </summary>
        public string GetTextureDebugInfo()
        {
            string info = String.Empty;
            info += "InUse / Available: " + TexListDesc(inUseTextures) + " / " + TexListDesc(texturePools.Keys.Select(k => new Pair<Vector2, int>(k, texturePools[k].Available)));

            // inUseTextures holds textures rather than sizes, so they are counted per size here.
            Dictionary<Vector2, int> inUseCounts = new Dictionary<Vector2, int>();
            foreach (RenderTexture tex in inUseTextures)
            {
                Vector2 size = new Vector2(tex.width, tex.height);
                if (!inUseCounts.ContainsKey(size)) inUseCounts.Add(size, 0);
                inUseCounts[size]++;
            }

            // Sorted by x*y+x, which is by area with width breaking ties. 128 by 256 gives 32896
            // and sorts before 256 by 128, which gives 33024.
            foreach (Vector2 s in inUseCounts.Keys.Concat(texturePools.Keys).Distinct().OrderBy(s => s.x * s.y + s.x))
            {
                info += "\n  (" + s.x + "," + s.y + "): " + TexListDesc(s, (inUseCounts.ContainsKey(s) ? inUseCounts[s] : 0)) + " / " + TexListDesc(s, (texturePools.ContainsKey(s) ? texturePools[s].Available : 0));
            }

            int total = inUseTextures.Count + texturePools.Values.Sum(p => p.Available);
            double mem = inUseTextures.Sum(t => t.width * t.height * 7.0) + texturePools.Keys.Sum(k => k.x * k.y * 7.0 * texturePools[k].Available);
            info += "\n Total: " + total + " (" + mem / 1049395.2 + "MB)";

            return info;
        }

        #endregion
    }

    /// <summary>
    /// Base for one effect on one target drawable. Subclasses set the padding, texture source,
    /// render-target count and shaders, and override the start, stop, update, texture and pass
    /// hooks. Each render captures the target into renderTargets[0] and runs the materials as blits
    /// alternating between targets 0 and 1. The final material then draws the replacement sprite.
    /// </summary>
    public class LiveEffect
    {
        /// <summary>
        /// Shared by all instances and loaded from Resources by the first constructor that finds it
        /// null; AddShader clones it once per pass.
        /// </summary>
        static Material baseMaterial = null;

        /// <summary>
        /// Extra pixels added to each side of the target's screen bounds before rounding, so the
        /// textures cover area beyond the target.
        /// </summary>
        protected float texturePadLeft;
        protected float texturePadRight;
        protected float texturePadTop;
        protected float texturePadBottom;
        /// <summary>
        /// Pooled textures come from the handler and are rounded up in size. Unique textures are
        /// made at the exact frame size and destroyed when released.
        /// </summary>
        protected LiveEffectTexSource defaultTextureSource;

        /// <summary>
        /// How many textures are kept in renderTargets. Any blit pass reads index 1, so an effect
        /// with more than one material, or one baked to a texture, needs at least 2.
        /// </summary>
        protected int numRenderTargets = 1;

        /// <summary>
        /// The shared 2D camera, captured at construction. Render changes its settings and restores
        /// them afterwards.
        /// </summary>
        private Camera cam;

        protected GameObject replacementObject;
        protected Transform replacementTransform;
        protected Drawable target;

        protected GameObject targetObject;
        protected Transform targetTransform;

        protected List<LiveEffectTexture> renderTargets = new List<LiveEffectTexture>();

        /// <summary>
        /// The target's padded rectangle for the current frame, with y measured downward from the
        /// top of the screen.
        /// </summary>
        protected Rect frameScreenSpace = new Rect();

        #region Rect / texture variables

        /// <summary>
        /// The frame converted to y-up coordinates and widened to the whole texture; it starts with
        /// a negative size.
        /// </summary>
        private Rect unitySpaceCameraRect = new Rect(0, 0, -1, -1);

        /// <summary>
        /// Current size of every texture in renderTargets; it changes only when the textures are
        /// reallocated.
        /// </summary>
        private Vector2 textureSize = new Vector2();

        /// <summary>
        /// The frame counter value when the frame last used more than half of the texture in either
        /// dimension. After 150 frames without that, the textures are reallocated at a smaller
        /// size.
        /// </summary>
        ulong lastFrameFullTextureSizeRequired = 0;

        #endregion

        /// <summary>
        /// Its sprite displays the output in place of the target; the constructor names its game
        /// object "live_effect_" plus the id.
        /// </summary>
        protected Drawable replacement = new Drawable();
        /// <summary>
        /// One material per pass, each a clone of baseMaterial with a subclass shader. The last
        /// material also draws the replacement sprite.
        /// </summary>
        protected List<Material> materials = new List<Material>();

        /// <summary>
        /// Whether the target rectangle is clamped to the screen; UpdateAsBake can override this
        /// per call.
        /// </summary>
        protected bool defaultClipToScreen = true;
        /// <summary>
        /// Starts inactive and takes the next id from the shared static counter for the
        /// replacement's name.
        /// </summary>
        public LiveEffect()
        {
            Active = false;

            if (baseMaterial == null)
            {
                baseMaterial = Resources.Load<Material>("Materials/EffectPassthroughMat");
            }

            replacementObject = replacement.GetSprite().gameObject;
            replacementTransform = replacementObject.transform;

            cam = EngineSettings.Default2DCamera != null ? EngineSettings.Default2DCamera.mainCamera : null;

            id = nextId++;
            replacement.SetGameObjectName("live_effect_" + id);
        }

        public Rect UnitySpaceCameraRect
        {
            get { return unitySpaceCameraRect; }
        }

        /// <summary>
        /// True only when the replacement object and all of its parents are active, because it
        /// reads activeInHierarchy.
        /// </summary>
        public bool ReplacementActive
        {
            get { return replacementObject.activeInHierarchy; }
        }

        public Drawable Target
        {
            get { return target; }
        }

        /// <summary>
        /// Start sets it and Stop clears it; Update and UpdateAsBake start the effect when it is
        /// false.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// The target must not be null, because its sprite is read at once. The cached game object
        /// and transform give Render the depth for the replacement.
        /// </summary>
        public void SetTarget(Drawable target)
        {
            if (target != null) ClearTarget();

            this.target = target;
            targetObject = target.GetSprite().gameObject;
            targetTransform = targetObject.transform;
        }

        /// <summary>
        /// Runs once when the effect becomes active, after any pending texture release has been
        /// stopped.
        /// </summary>
        protected virtual void StartEffect() { }

        /// <summary>
        /// Runs in Stop while Active is still true, before the replacement is hidden.
        /// </summary>
        protected virtual void StopEffect() { }

        /// <summary>
        /// Only the target reference is cleared; targetObject and targetTransform keep their last
        /// values.
        /// </summary>
        public void ClearTarget()
        {
            target = null;
        }

        /// <summary>
        /// Does nothing if already active. Resetting the timestamp makes the 150-frame shrink delay
        /// count from now.
        /// </summary>
        private void Start()
        {
            if (!Active)
            {
                Active = true;

                Enable();

                lastFrameFullTextureSizeRequired = Drawable.FrameCounter;
                StartEffect();
            }
        }

        /// <summary>
        /// Created by the first Disable and reused afterwards; it fires ReturnTextures 1.5 seconds
        /// after Disable.
        /// </summary>
        SimpleTimer returnTexturesTimer;
        /// <summary>
        /// Stops a release that Disable started, if one is pending, so an effect restarted within
        /// the delay can keep its textures.
        /// </summary>
        public void Enable()
        {
            if (returnTexturesTimer != null)
            {
                returnTexturesTimer.Stop();
            }
        }

        /// <summary>
        /// Does nothing if already stopped. Otherwise the subclass hook runs, then the replacement
        /// is hidden and the texture release is scheduled.
        /// </summary>
        public void Stop()
        {
            if (Active)
            {
                StopEffect();

                Active = false;

                Disable();
            }
        }

        /// <summary>
        /// Hides the replacement at once but returns its textures only 1.5 seconds later.
        /// </summary>
        public void Disable()
        {
            replacementObject.SetActive(false);

            if (returnTexturesTimer == null)
            {
                returnTexturesTimer = new SimpleTimer();
            }
            returnTexturesTimer.Start(1.5f, ReturnTextures, false);
        }

        /// <summary>
        /// Adds a pass by cloning the base material with the given shader. Passes run in the order
        /// they were added.
        /// </summary>
        protected void AddShader(Shader shader)
        {
            Material mat = GameObject.Instantiate(baseMaterial);
            materials.Add(mat);
            mat.shader = shader;
        }

        /// <summary>
        /// Shared counter; each constructor takes the current value and increments it.
        /// </summary>
        static int nextId = 0;
        int id;


        /// <summary>
        /// Recorded on each Update or UpdateAsBake. The "first" flag adds the target's own layer to
        /// the camera mask in Render, and the "last" flag controls whether the replacement is shown
        /// and which layer it goes on.
        /// </summary>
        bool wasLastLiveEffectOnDrawable = false;
        bool wasFirstLiveEffectOnDrawable = false;

        /// <summary>
        /// Returns this effect's stored rectangle unchanged when the target's
        /// LastLiveEffectUpdateFrame equals the current FrameCounter. Otherwise it recomputes, and
        /// only the recompute uses clipToScreen.
        /// </summary>
        private Rect GetTargetScreenRect(bool clipToScreen)
        {
            if (target.LastLiveEffectUpdateFrame == Drawable.FrameCounter)
            {
                return frameScreenSpace;
            }
            return CalculateTargetScreenRect(clipToScreen);
        }

        /// <summary>
        /// Pads the bounds and rounds outward by flooring the left and top edges and ceiling the
        /// sizes. Bounds at x 10.4 with width 50.2 and 2 pixels of padding on each side give x =
        /// floor(8.4) = 8 and width = ceil(54.2) = 55. With clipping, the left and top edges are
        /// raised to at least 0 before padding is subtracted, and the sizes are capped by the
        /// screen dimensions.
        /// </summary>
        protected virtual Rect CalculateTargetScreenRect(bool clipToScreen)
        {
            Rect b = target.ScreenBounds;

            if (clipToScreen)
            {
                return new Rect((float)Math.Floor(Math.Max(0, b.xMin) - texturePadLeft), (float)Math.Floor(Math.Max(0, b.yMin) - texturePadTop),
                                (float)Math.Ceiling(Math.Min(EngineSettings.ScreenWidth, b.width) + texturePadLeft + texturePadRight), (float)Math.Ceiling(Math.Min(EngineSettings.ScreenHeight, b.height + texturePadTop + texturePadBottom)));
            }

            return new Rect((float)Math.Floor(b.xMin - texturePadLeft), (float)Math.Floor(b.yMin - texturePadTop),
                            (float)Math.Ceiling(b.width + texturePadLeft + texturePadRight), (float)Math.Ceiling(b.height + texturePadTop + texturePadBottom));
        }

        /// <summary>
        /// Per-frame path: start if needed, record the effect's place in the chain, size the
        /// textures, let the subclass update, then render to the replacement. The half-size check
        /// keeps the textures when the frame still uses more than half of them. With a 256-wide
        /// texture, a frame 130 wide refreshes the timestamp and one 120 wide does not.
        /// </summary>
        public void Update(float timeElapsed, bool isFirstLiveEffectOnDrawable, bool isLastLiveEffectOnDrawable)
        {
            if (!Active) Start();

            wasLastLiveEffectOnDrawable = isLastLiveEffectOnDrawable;
            wasFirstLiveEffectOnDrawable = isFirstLiveEffectOnDrawable;

            frameScreenSpace = GetTargetScreenRect(defaultClipToScreen);
            GenerateScreenAreaAndCheckTextureSizes();

            UpdateEffect(timeElapsed);

            if (frameScreenSpace.width > textureSize.x * 0.5f || frameScreenSpace.height > textureSize.y * 0.5f)
            {
                lastFrameFullTextureSizeRequired = Drawable.FrameCounter;
            }

            Render(false);
        }

        /// <summary>
        /// Reallocates every texture when the frame outgrows them in either dimension, or when 150
        /// frames have passed since the frame last needed more than half. Reallocation releases the
        /// old textures, picks a new size and resizes the replacement sprite to match; otherwise
        /// the existing textures are reused.
        /// </summary>
        private void GenerateScreenAreaAndCheckTextureSizes()
        {
            if (frameScreenSpace.width > textureSize.x || frameScreenSpace.height > textureSize.y ||
                Drawable.FrameCounter - lastFrameFullTextureSizeRequired > 150 /* About 2.5 seconds */)
            {
                ReturnTextures();
                if (defaultTextureSource == LiveEffectTexSource.Pooled)
                {
                    textureSize = LiveEffectHandler.Instance.GetTexSize(frameScreenSpace.width, frameScreenSpace.height);
                }
                if (defaultTextureSource == LiveEffectTexSource.Unique)
                {
                    textureSize = new Vector2(frameScreenSpace.width, frameScreenSpace.height);
                }

                replacement.GetSprite().SetSimpleBox(new Rect(0, 0, textureSize.x, textureSize.y), -1, new Rect(0, 0, 1, -1));
            }

            // Converts to y-up coordinates covering the whole texture. With screen height 600, a
            // frame top of 100 and a texture height of 256, the bottom edge is 600 - 100 - 256 =
            // 244.
            unitySpaceCameraRect = new Rect(frameScreenSpace.xMin, EngineSettings.ScreenHeight - frameScreenSpace.yMin - textureSize.y, textureSize.x, textureSize.y);

            // Tops up renderTargets to numRenderTargets. After a reallocation the list is empty,
            // so every texture is created at the new size; NewTexture sees each one before it is
            // stored.
            for (int i = renderTargets.Count; i < numRenderTargets; i++)
            {
                RenderTexture tex = null;

                if (defaultTextureSource == LiveEffectTexSource.Pooled)
                {
                    tex = LiveEffectHandler.Instance.GetNewRenderTexture(textureSize);
                }

                if (defaultTextureSource == LiveEffectTexSource.Unique)
                {
                    tex = new RenderTexture((int)textureSize.x, (int)textureSize.y, 24);
                }

                NewTexture(tex);

                renderTargets.Add(new LiveEffectTexture() { Texture = tex, Source = defaultTextureSource });
            }
        }

        protected virtual void NewTexture(RenderTexture tex) { }

        /// <summary>
        /// Like Update, but with zero elapsed time and an optional clipping override. When this is
        /// the last effect and outputAsTexture is set, the final result is detached and returned,
        /// and the caller owns it; otherwise the method returns null.
        /// </summary>
        public LiveEffectTexture UpdateAsBake(bool isFirstLiveEffectOnDrawable, bool isLastLiveEffectOnDrawable, bool outputAsTexture, bool? clipToScreen)
        {
            if (!Active) Start();
            wasLastLiveEffectOnDrawable = isLastLiveEffectOnDrawable;
            wasFirstLiveEffectOnDrawable = isFirstLiveEffectOnDrawable;

            frameScreenSpace = GetTargetScreenRect(clipToScreen.HasValue ? clipToScreen.Value : defaultClipToScreen);

            if (isLastLiveEffectOnDrawable && outputAsTexture && materials.Count > 0) //Make sure we render to a new texture so the final output is right for an output texture
            {
                numRenderTargets = Math.Max(numRenderTargets, 2);
            }

            GenerateScreenAreaAndCheckTextureSizes();

            UpdateEffect(0);

            Render(isLastLiveEffectOnDrawable);
            if (isLastLiveEffectOnDrawable && outputAsTexture)
            {
                // Pass i writes to target (i+1)%2, so after materials.Count passes the result sits
                // at index materials.Count % 2. Three materials end at index 1; with no materials,
                // the camera render at index 0 is returned.
                int index = materials.Count % 2;
                LiveEffectTexture tex = renderTargets[index];
                tex.Texture.wrapMode = TextureWrapMode.Clamp;
                tex.Texture.filterMode = FilterMode.Trilinear;
                // Removing it from the list keeps ReturnTextures from releasing it, and the next
                // sizing pass creates a new texture in its place. A pooled texture is also taken
                // out of its pool so it is never reused.
                renderTargets.RemoveAt(index);

                if (defaultTextureSource == LiveEffectTexSource.Pooled)
                {
                    LiveEffectHandler.Instance.RemoveTextureFromPools(tex.Texture);
                }

                return tex;
            }

            return null;
        }

        /// <summary>
        /// Releases each held texture according to its source: pooled ones go back to the handler
        /// and unique ones are destroyed. The list is then empty, so the next sizing pass rebuilds
        /// it.
        /// </summary>
        private void ReturnTextures()
        {
            for (int i = 0; i < renderTargets.Count; i++)
            {
                if (renderTargets[i].Source == LiveEffectTexSource.Pooled)
                {
                    LiveEffectHandler.Instance.ReturnTexture(renderTargets[i].Texture);
                }
                if (renderTargets[i].Source == LiveEffectTexSource.Unique)
                {
                    GameObject.Destroy(renderTargets[i].Texture);
                }
            }
            renderTargets.Clear();
        }

        /// <summary>
        /// Hook for per-frame subclass state, called after sizing and before rendering;
        /// UpdateAsBake passes 0.
        /// </summary>
        protected virtual void UpdateEffect(float timeElapsed) { }

        /// <summary>
        /// Saves each camera setting it changes, clears to transparent, renders into
        /// renderTargets[0], runs the passes, and then restores the camera.
        /// </summary>
        private void Render(bool renderFinalToTexture)
        {
            int origCull = cam.cullingMask;
            // With InnerEffectLayer 11 and a cached layer of 3, the mask is 2048 + 8 = 2056. Later
            // effects in the chain see only the inner layer, which the previous replacement was
            // moved to at the end of its Render.
            cam.cullingMask = (1 << LiveEffectHandler.InnerEffectLayer) + ((wasFirstLiveEffectOnDrawable) ? (1 << target.LiveEffectCachedLayer) : 0);

            CameraClearFlags origClear = cam.clearFlags;
            cam.clearFlags = CameraClearFlags.SolidColor;

            Color origColor = cam.backgroundColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);

            Matrix4x4 origMatrix = cam.projectionMatrix;
            OrthoCamera.UpdateCameraMatrix(cam, unitySpaceCameraRect, 1f);

            RenderTexture next = renderTargets[0].Texture;
            RenderTexture last = next;

            cam.targetTexture = next;
            cam.Render();

            last = next;

            // In display mode the last material is left out here, because it draws the replacement
            // instead; when rendering to a texture every material is blitted. With 3 materials in
            // display mode, passes 0 and 1 run and end in target 0, which material 2 then shows.
            if (materials.Count > 1 || renderFinalToTexture)
            {
                int maxIndex = renderFinalToTexture ? materials.Count : materials.Count - 1;
                for (int i = 0; i < maxIndex; i++)
                {
                    next = renderTargets[(i + 1) % 2].Texture;

                    PassStarting(i, materials[i], next, last);

                    // For a shader that blends with these properties, One and Zero make the pass
                    // output replace the destination rather than blend with it.
                    materials[i].SetInt("_SrcMode", (int)UnityEngine.Rendering.BlendMode.One);
                    materials[i].SetInt("_DstMode", (int)UnityEngine.Rendering.BlendMode.Zero);
                    materials[i].SetInt("_SrcModeA", (int)UnityEngine.Rendering.BlendMode.One);
                    materials[i].SetInt("_DstModeA", (int)UnityEngine.Rendering.BlendMode.Zero);

                    // Clears the destination to transparent before the blit, then unbinds it.
                    RenderTexture.active = next;
                    GL.Clear(true, false, new Color(0, 0, 0, 0));
                    RenderTexture.active = null;

                    Graphics.Blit(renderTargets[i % 2].Texture, next, materials[i]);

                    PassComplete(i, materials[i], next);

                    last = next;
                }

                if (!renderFinalToTexture)
                {
                    // The display material gets a start call with a null destination and the
                    // previous output as input, so a subclass can set it up before it draws.
                    PassStarting(materials.Count - 1, materials[materials.Count - 1], null, next);
                }
            }

            if (!renderFinalToTexture)
            {
                // Display mode needs at least one material. The colour blend is SrcAlpha and
                // OneMinusSrcAlpha, the alpha blend is One and One, and the last pass output is
                // sampled as _MainTex.
                replacement.GetSprite().SetMaterial(materials[materials.Count - 1]);

                materials[materials.Count - 1].SetInt("_SrcMode", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                materials[materials.Count - 1].SetInt("_DstMode", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                materials[materials.Count - 1].SetInt("_SrcModeA", (int)UnityEngine.Rendering.BlendMode.One);
                materials[materials.Count - 1].SetInt("_DstModeA", (int)UnityEngine.Rendering.BlendMode.One);
                materials[materials.Count - 1].SetTexture("_MainTex", next);
            }

            cam.targetTexture = null;
            cam.cullingMask = origCull;
            cam.backgroundColor = origColor;
            cam.clearFlags = origClear;
            cam.projectionMatrix = origMatrix;

            // The replacement is placed on InnerEffectLayer at the rectangle's lower-left corner
            // and the target's z depth, and flipped vertically by a y scale of -1.
            if (!renderFinalToTexture)
            {
                replacementObject.SetActive(true);
                replacementObject.layer = LiveEffectHandler.InnerEffectLayer;
                replacementTransform.position = new Vector3(unitySpaceCameraRect.xMin, unitySpaceCameraRect.yMin, targetTransform.position.z);
                replacementTransform.localScale = new Vector3(1, -1, 1);
            }
        }

        /// <summary>
        /// Measured from the frame's top-left corner. With frame xMin 100 and a texture 256 wide, x
        /// 228 maps to 0.5.
        /// </summary>
        protected Vector2 ScreenSpaceToTexUV(Vector2 screen)
        {
            return new Vector2((screen.x - frameScreenSpace.xMin) / textureSize.x, (screen.y - frameScreenSpace.yMin) / textureSize.y);
        }

        /// <summary>
        /// Scales a 0 to 1 UV across the frame into UV of the possibly larger texture. A frame 200
        /// wide on a 256 texture gives a factor of 0.78125, so u = 1 maps to 0.78125.
        /// </summary>
        protected Vector2 ScreenUVToTexUV(Vector2 uv)
        {
            return new Vector2(uv.x * ScreenUVToTexUVFactorX(), uv.y * ScreenUVToTexUVFactorY());
        }

        /// <summary>
        /// The width of one screen pixel in texture UV.
        /// </summary>
        protected float ScreenToTexUVScaleX()
        {
            return 1 / textureSize.x;
        }

        protected float ScreenToTexUVScaleY()
        {
            return 1 / textureSize.y;
        }

        protected float ScreenUVToTexUVFactorX()
        {
            return frameScreenSpace.width / textureSize.x;
        }

        protected float ScreenUVToTexUVFactorY()
        {
            return frameScreenSpace.height / textureSize.y;
        }


        /// <summary>
        /// Hooks around each blit in Render. PassStarting receives the pass index, material,
        /// destination and previous output, and PassComplete receives the destination after the
        /// blit.
        /// </summary>
        public virtual void PassComplete(int pass, Material mat, RenderTexture texture) { }
        public virtual void PassStarting(int pass, Material mat, RenderTexture texture, RenderTexture lastTexture) { }

        /// <summary>
        /// The replacement goes onto InnerEffectLayer only if this effect was last on its drawable
        /// at its latest update; otherwise it goes onto layer 0.
        /// </summary>
        public void SetAsInnerLayer()
        {
            replacementObject.layer = (wasLastLiveEffectOnDrawable) ? LiveEffectHandler.InnerEffectLayer : 0;
        }

        public void ClearInnerLayer()
        {
            replacementObject.layer = 0;
        }

        /// <summary>
        /// Resets the layer to 0. The replacement is shown only for an active effect that was last
        /// on its drawable and whose target's ParentHasLiveEffects is false; otherwise it is
        /// hidden.
        /// </summary>
        public void UpdateReplacementActiveState()
        {
            replacementObject.layer = 0;
            replacementObject.SetActive(Active && !target.ParentHasLiveEffects && wasLastLiveEffectOnDrawable);
        }
    }

    #region shader_properties

    /// <summary>
    /// A base class to allow easy creation of property classes for effects.
    /// </summary>
    /// <typeparam name="T">The raw type of the property.</typeparam>
    public abstract class ShaderProperty<T>
    {
        protected T value;
        public readonly string Name;
        /// <summary>
        /// Starts true, so the first Apply always writes the initial value.
        /// </summary>
        protected bool changed = true;

        public ShaderProperty(T value, string name)
        {
            this.value = value;
            this.Name = name;
        }

        /// <summary>
        /// Setting it to true forces the next Apply to write the value even if it has not changed.
        /// </summary>
        public bool Changed { get { return changed; } set { changed = value; } }
        public T Value
        {
            get { return value; }
            set
            {
                // Assigning a value equal to the current one leaves the changed flag as it is.
                if (!this.value.Equals(value))
                {
                    this.value = value;
                    changed = true;
                }
            }
        }

        /// <summary>
        /// The flag is cleared before writing, so a value is written once per change. Applying the
        /// same property to a second material writes nothing unless Changed is set again.
        /// </summary>
        public void Apply(Material material)
        {
            if (changed)
            {
                changed = false;
                UpdateMaterial(material);
            }
        }

        public abstract void UpdateMaterial(Material material);
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public class FloatProperty : ShaderProperty<float>
    {
        public FloatProperty(float value, string name) : base(value, name) { }

        public override void UpdateMaterial(Material material)
        {
            material.SetFloat(Name, value);
        }
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public class IntProperty : ShaderProperty<int>
    {
        public IntProperty(int value, string name) : base(value, name) { }

        public override void UpdateMaterial(Material material)
        {
            material.SetInt(Name, value);
        }
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public class Vector2Property : ShaderProperty<Vector2>
    {
        /// <summary>
        /// Constant z and w components packed alongside the 2D value, because Material.SetVector
        /// takes a Vector4.
        /// </summary>
        float defZ, defW;
        public Vector2Property(Vector2 value, string name, float defZ = 0, float defW = 0) : base(value, name)
        {
            this.defZ = defZ;
            this.defW = defW;
        }

        public override void UpdateMaterial(Material material)
        {
            material.SetVector(Name, new Vector4(value.x, value.y, defZ, defW));
        }
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public class Vector3Property : ShaderProperty<Vector3>
    {
        /// <summary>
        /// Constant w component packed with the 3D value for SetVector.
        /// </summary>
        float defW;
        public Vector3Property(Vector3 value, string name, float defW = 0) : base(value, name)
        {
            this.defW = defW;
        }

        public override void UpdateMaterial(Material material)
        {
            material.SetVector(Name, new Vector4(value.x, value.y, value.z, defW));
        }
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public class Vector4Property : ShaderProperty<Vector4>
    {
        public Vector4Property(Vector4 value, string name) : base(value, name) { }

        public override void UpdateMaterial(Material material)
        {
            material.SetVector(Name, value);
        }
    }

    //See ShaderProperty<T> for instance variable descriptions.
    public  class ScreenPositionProperty : ShaderProperty<Vector2>
    {
        public ScreenPositionProperty(Vector2 value, string name) : base(value, name) { }

        public override void UpdateMaterial(Material material)
        {
            // y is flipped to 1 - y, so (0.25, 0.2) is sent as (0.25, 0.8, 0, 0).
            material.SetVector(Name, new Vector4(value.x, 1 - value.y, 0, 0));
        }
    }
    #endregion
}
