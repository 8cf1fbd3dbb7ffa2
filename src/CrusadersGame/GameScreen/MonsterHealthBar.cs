using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen
{
	public class MonsterHealthBar : Drawable
	{
		/// <summary>
		/// wrapper for a drawable that is a percenatage clip with additional graphic info data, and three sub droawables to save energy
		/// </summary>
		private class InnerPercentClip : Drawable
		{
			/// <summary>
			/// Stores cached data about loaded graphics so the dont need to run each time.
			/// </summary>
			public struct GraphicInfo
			{
				public GraphicDef GraphicDef;
				public int TextureId;
				public Rect UVRect;
				public Rect PixelRect;
			}

			/// <summary>
			/// Cache of loaded graphic info. Hopefully these will only be on the root level of given drawables
			/// </summary>
			private static Dictionary<string, GraphicInfo> loadedGraphics = new Dictionary<string, GraphicInfo>();

			/// <summary>
			/// grapic info for this clip
			/// </summary>
			private GraphicInfo graphicInfo;

			/// <summary>
			/// Left, center and right drawables
			/// </summary>
			private Drawable innerBarLeft = new Drawable();
			private Drawable innerBarMid = new Drawable();
			private Drawable innerBarRight = new Drawable();

			public InnerPercentClip(string graphicName)
			{
				BarGraphicName = graphicName;

				if (!loadedGraphics.ContainsKey(graphicName))
				{
					GraphicInfo gi = new GraphicInfo();
					gi.GraphicDef = GraphicFactory.Instance.GetGraphicDefByName(graphicName);

					// Missing or empty defs still get a cache entry. UpdateBar checks the def
					// again and draws nothing for them.
					if (gi.GraphicDef != null && gi.GraphicDef.Sequences.Count>0 && gi.GraphicDef.Sequences[0].Length>0)
					{
						gi.TextureId = gi.GraphicDef.Sequences[0].TextureIDs[0];
						gi.UVRect = gi.GraphicDef.Sequences[0].Rects[0];
						gi.PixelRect = gi.GraphicDef.Sequences[0].PixelRects[0];
					}
					else
					{
						gi.TextureId = 1;
						gi.UVRect = new Rect(0, 0, .1f, .1f);
						gi.PixelRect = new Rect(0, 0, 100, 100);
					}

					// The cache is static and never cleared, so each name's info is resolved once
					// per process.
					loadedGraphics[graphicName] = gi;
				}

				graphicInfo = loadedGraphics[graphicName];

				this.addChild(innerBarLeft);
				this.addChild(innerBarMid);
				this.addChild(innerBarRight);
			}

			/// <summary>
			/// Usefull for pooling which graphic this bar is holding
			/// </summary>
			public string BarGraphicName
			{
				get;
				private set;
			}

			/// <summary>
			/// This percent clip's loaded graphic info
			/// </summary>
			public GraphicInfo BarGraphicInfo
			{
				get
				{
					return graphicInfo;
				}
			}

			/// <summary>
			/// Updates the three drawables with respect to their mfcup proportions
			/// </summary>
			/// <param name="innerBarFullWidth">The full width of the clip as it will be drawn</param>
			/// <param name="xVal">The current val used to calculate the clip</param>
			/// <param name="endWidth">the width of this bar's ends as they should be drawn</param>
			public void UpdateBar(float innerBarFullWidth, float xVal, float endWidth)
			{
				if (graphicInfo.GraphicDef != null && graphicInfo.GraphicDef.Sequences.Count>0 && graphicInfo.GraphicDef.Sequences[0].Length>0)
				{
					if (xVal > 0)
					{
						innerBarLeft.Visible = true;
						float startWidth = Math.Min(xVal, endWidth);
						// Left cap: up to endWidth pixels on screen, taking the same share of the
						// texture's pixel width from its left edge. For example, xVal 5 with
						// PixelRect width 100 uses 5% of the UV width.
						Rect leftFrag = new Rect(graphicInfo.UVRect.xMin, graphicInfo.UVRect.yMin, graphicInfo.UVRect.width * startWidth / graphicInfo.PixelRect.width, graphicInfo.UVRect.height);
						innerBarLeft.GetSprite().SetSimpleBox(new Rect(0, 0, startWidth, graphicInfo.PixelRect.height), graphicInfo.TextureId, leftFrag);
					}
					else
					{
						innerBarLeft.Visible = false;
					}

					if(xVal > endWidth)
					{
						// Middle fill stretches only the central 20% of the texture (from 40% to
						// 60% of its width), and never runs into the right cap area. For example,
						// full 86, end 8 and xVal 50 give a fill from 8 to 50.
						Rect midFrag = new Rect(graphicInfo.UVRect.xMin + graphicInfo.UVRect.width * .4f, graphicInfo.UVRect.yMin, graphicInfo.UVRect.width * .2f, graphicInfo.UVRect.height);
						innerBarMid.GetSprite().SetSimpleBox( new Rect(endWidth, 0, Math.Min(xVal - endWidth, innerBarFullWidth-2*endWidth), graphicInfo.PixelRect.height), graphicInfo.TextureId, midFrag);
						innerBarMid.Visible = true;
					}
					else
					{
						innerBarMid.Visible = false;
					}

					if(xVal > innerBarFullWidth - endWidth)
					{
						// Right cap samples the texture's last endWidth pixels, starting from
						// their left side. For example, full 86, end 8 and xVal 83 show 5 pixels
						// at x 78.
						float doRight = (xVal - (innerBarFullWidth - endWidth));
						float uvW = graphicInfo.UVRect.width * (float)doRight / graphicInfo.PixelRect.width;
						float ew = graphicInfo.UVRect.width * endWidth / graphicInfo.PixelRect.width;
						Rect rightFrag = new Rect(graphicInfo.UVRect.xMax - ew, graphicInfo.UVRect.yMin, uvW, graphicInfo.UVRect.height);

						innerBarRight.GetSprite().SetSimpleBox(new Rect(innerBarFullWidth-endWidth, 0, doRight, graphicInfo.PixelRect.height), graphicInfo.TextureId, rightFrag);
						innerBarRight.Visible = true;
					}
					else
					{
						innerBarRight.Visible = false;
					}
				}
			}
		}

		/// <summary>
		/// Currently drawable health bar pools based on graphic clip name
		/// </summary>
		private static Dictionary<string, ObjectPool<InnerPercentClip, string>> barPools = new Dictionary<string, ObjectPool<InnerPercentClip, string>>();

		/// <summary>
		/// The default outer bar clip if none supplied
		/// </summary>
		public static readonly string DefaultOuterBarClip = "HealthBarBG";

		/// <summary>
		/// get a percent clip drawable
		/// </summary>
		private static InnerPercentClip GetBar(string graphicName)
		{
			if (!barPools.ContainsKey(graphicName))
			{
				barPools.Add(graphicName, new ObjectPool<InnerPercentClip, string>());
			}

			return barPools[graphicName].GetNextObject(graphicName);
		}

		/// <summary>
		/// Return a percent clip drawable
		/// </summary>
		private static void ReturnBar(InnerPercentClip bar)
		{
			// This detaches the clip before pooling. Pools are static and shared by every health
			// bar.
			bar.RemoveFromParent();

			if (barPools.ContainsKey(bar.BarGraphicName))
			{
				barPools[bar.BarGraphicName].ReturnObject(bar);
			}
		}

		/// <summary>
		/// Main parent layer for the percentage bar
		/// </summary>
		private Drawable barHolder = new Drawable();

		/// <summary>
		/// Mask
		/// </summary>
		private Drawable outerBar = new Drawable();

		/// <summary>
		/// Holder of all inner bars
		/// </summary>
		private Drawable innerBarHolder = new Drawable();

		/// <summary>
		/// current state bar to display health over
		/// </summary>
		private List<InnerBar> innerBars = new List<InnerBar>();

		/// <summary>
		/// The x padding between the bar borders and innerbar borders
		/// </summary>
		public float InnerBarPaddingX = 5;

		/// <summary>
		/// The y padding between the bar borders and inner bar borders
		/// </summary>
		public float InnerBarPaddingY = 3;

		/// <summary>
		/// main monster name
		/// </summary>
		private Drawable monsterName = new Drawable();

		/// <summary>
		/// name drop shadow
		/// </summary>
		private Drawable monsterNameShadow = new Drawable();

		/// <summary>
		/// An overlay layer to the health bar
		/// </summary>
		private Drawable overLayer = new Drawable();

		/// <summary>
		/// Pools of chunk-holding-drawables based on chunk clip
		/// </summary>
		private static Dictionary<string, ObjectPool<Drawable, string>> chunkLinePool = new Dictionary<string, ObjectPool<Drawable, string>>();

		/// <summary>
		/// The tween that controls the display health meter
		/// </summary>
		private SimpleTweenDouble healthTween = new SimpleTweenDouble();

		/// <summary>
		/// Index of the bar currently being tweened
		/// </summary>
		private int currentTweenBarIndex;

		/// <summary>
		/// All the tweens for every innerbar taper have a size relative to the tween size and are all played back at once.  
		/// </summary>
		private double allHealthTweensTime;
		
		/// <summary>
		/// Default width for monster health bars
		/// </summary>
		public static readonly float DefaultBarWidth = 96;

		/// <summary>
		/// Currently displayed value (mid tween)
		/// </summary>
		private double currentDisplayHealth;

		/// <summary>
		/// Health used to init the current display
		/// </summary>
		private double health;

		/// <summary>
		/// The max health for this bar
		/// </summary>
		private double maxHealth;

		/// <summary>
		/// How much padding the main bar outline gets horizontally and vertically
		/// </summary>
		private Vector2 padding;

		/// <summary>
		/// List of chunk distance indicies 
		/// </summary>
		List<Drawable> chunkLines = new List<Drawable>();

		/// <summary>
		/// Debug display drawable.
		/// </summary>
		private Drawable debug;

		/// <summary>
		/// The set bar width.  Used for child innerbar calcs.
		/// </summary>
		private float barWidth;

		/// <summary>
		/// Def used to create this health bar
		/// </summary>
		private MonsterDef monsterDef;

		/// <summary>
		/// If bar graphics are hardcoded pass them to this
		/// </summary>
		private InnerBarGraphics overrideBar;

		/// <summary>
		/// Any chunk info for this health bar
		/// </summary>
		private ChunkInfo chunkInfo;

		/// <summary>
		/// Additional chunk info
		/// </summary>
		private ChunkSeparator chunkSeparator;

		/// <summary>
		/// With chunk info or exact health value
		/// </summary>
		private bool withChunks;

		/// <summary>
		/// Num total chunks
		/// </summary>
		private int numTotalChunks;

		/// <summary>
		/// Current overlay for this health bar
		/// </summary>
		private Drawable currentChunkOverlay;

		/// <summary>
		/// tweenlet for overlay
		/// </summary>
		private SimpleTween overlayFadeTween;

		/// <summary>
		/// simple struct for spearating clip names and widths
		/// </summary>
		public struct ChunkSeparator
		{
			public string ClipName;
			public float Width;
			public float MinSize;
		}

		/// <summary>
		/// Chunk setup for a health bar: separator, optional chunk count and overlay clip
		/// </summary>
		public class ChunkInfo
		{
			public ChunkSeparator Separator;
			public int? NumChunks;
			public string OverlayClip;
		}

		/// <summary>
		/// generic innerbar pair.  Useful for basic types
		/// </summary>
		public class InnerBarPair<T>
		{
			public T Bar;
			public T LightBar;
		}

		/// <summary>
		/// simple pair clip names for each bar graphic
		/// </summary>
		public class InnerBarGraphics : InnerBarPair<string>
		{
		}

		/// <summary>
		/// Simple innerbar class to hold the graphical between layers has well as tuppled graphical bars
		/// </summary>
		private class InnerBar : InnerBarPair<InnerPercentClip>
		{
			/// <summary>
			/// cached health chunk information
			/// </summary>
			private struct HealthChunk
			{
				/// <summary>
				/// health end for this chunk
				/// </summary>
				public double HealthEnd;

				/// <summary>
				/// xstart in relation to chunk sep witdhs to inner width;
				/// </summary>
				public float XStart;

				/// <summary>
				/// xend in relation to chunk sep widths to inner width
				/// </summary>
				public float XEnd;
			}

			/// <summary>
			/// Num overriden chunks. if innerbar has chunk info this is bar.numchunks/numbars.  Else its actual numbars
			/// </summary>
			private int numChunks;

			/// <summary>
			/// A reference to the parent to get at the bar widths and separator widths
			/// </summary>
			private MonsterHealthBar parentBar;

			/// <summary>
			/// list of cached health chunk info
			/// </summary>
			private List<HealthChunk> chunks = new List<HealthChunk>();

			public InnerBar(MonsterHealthBar parentBar, string barGraphicName, string lightBarGraphicName)
			{
				this.parentBar = parentBar;
				Bar = GetBar(barGraphicName);
				// Both clips come from static pools keyed by graphic name.
				LightBar = GetBar(lightBarGraphicName);

			}

			/// <summary>
			/// Get the xposition of the separator at a given chunk
			/// </summary>
			public float GetChunkSepPosition(int chunk)
			{
				if (chunk == 0) {
					return 0;
				} else if (chunk >= numChunks) {
					return parentBar.InnerBarFullWidth;
				}
				// XStart minus half a separator is the centre of the gap before this chunk. Chunk
				// 0 and indices past the last chunk clamp to the bar's ends.
				return chunks [chunk].XStart - parentBar.chunkSeparator.Width * .5f;
			}

			/// <summary>
			/// Set all class details needed for child innerbars to calculate health data based in x values
			/// </summary>
			public void SetBarDetails(int index, double healthStart, double healthAmount, int numChunks)
			{
				Index = index;
				this.numChunks = numChunks;
				HealthStart = healthStart;
				HealthAmount = healthAmount;
				chunks.Clear();

				if (!parentBar.withChunks) {
					numChunks = 1;
				}
				
				float endWidth = parentBar.endWidth;
				float barFullWidth = parentBar.InnerBarFullWidth;
				float sepWidth = parentBar.chunkSeparator.Width;

				if (numChunks == 1) {
					chunks.Add (new HealthChunk () {
						HealthEnd = healthStart + healthAmount,
						XStart = 0,
						XEnd = barFullWidth
					});
				} else if (numChunks == 2) {
					// more complicated but maybe it just does match a purist graphic designer way of thinking?
					chunks.Add (new HealthChunk () {
						HealthEnd = healthStart + healthAmount * .5,
						XStart = 0,
						XEnd = barFullWidth * .5f - parentBar.chunkSeparator.Width * .5f
					});
					chunks.Add (new HealthChunk () {
						HealthEnd = healthStart + healthAmount,
						XStart = barFullWidth * .5f + sepWidth * .5f,
						XEnd = barFullWidth
					});
				} else {
					// Three or more chunks: the first and last chunks take the end widths and the
					// inner numChunks - 2 chunks share the middle equally, but every chunk holds
					// the same health. For example, with full width 86, endWidth 8, separator 2
					// and 4 chunks: wallSpace 72, startX 7, chunkWidth 33, giving spans 0–7, 9–42,
					// 44–77 and 79–86.
					double perChunkHealth = healthAmount / numChunks;
					float wallSpace = (barFullWidth - endWidth * 2 + sepWidth);
					float startX = (barFullWidth - wallSpace) * .5f;
					float chunkWidth = (wallSpace - sepWidth * (numChunks - 1)) / (numChunks - 2);

					for (int i = 0; i < numChunks; i++) {
						float xStart = 0;
						float xEnd = barFullWidth;

						if (i != 0) {
							xStart = startX + (i - 1) * chunkWidth + i * sepWidth;
						}

						if (i != numChunks - 1) {
							xEnd = startX + i * chunkWidth + i * sepWidth;
						}

						chunks.Add (new HealthChunk () {
							HealthEnd = ((i + 1) * perChunkHealth) + healthStart,
							XStart = xStart,
							XEnd = xEnd
						});
					}
				}
			}

			/// <summary>
			/// Get which chunk we are in at any health value
			/// </summary>
			public int GetHealthChunk(double health)
			{
				for (int i = 0; i < chunks.Count; i++) {
					// A health value exactly on a boundary belongs to the lower chunk. Values
					// above every end fall to the last chunk.
					if (health <= chunks [i].HealthEnd) {
						return i;
					}
				}

				return numChunks - 1;
			}

			/// <summary>
			/// Get the x for a given health value that is within this bar
			/// </summary>
			public float GetXValue(double health)
			{
				if (health >= HealthStart + HealthAmount) {
					return parentBar.InnerBarFullWidth;
				} else if (health < HealthStart) {
					return 0;
				}
				
				double hStart = HealthStart;
				int healthChunk = GetHealthChunk(health);
				if (healthChunk > 0) {
					hStart = chunks [healthChunk - 1].HealthEnd;
				}
				
				// The blend runs from XStart to XEnd. The fraction is measured from the chunk's
				// start (the previous chunk's HealthEnd, or the bar's HealthStart for chunk 0) up
				// to the chunk's HealthEnd. For
				// example, with HealthStart 0, HealthEnd 25, health 12.5, XStart 0 and XEnd 7, the
				// fraction is 0.5 and the result is x 3.5.
				float chunkPerc = (float)((health - hStart) / (chunks [healthChunk].HealthEnd - hStart));
				return chunks [healthChunk].XEnd * chunkPerc + chunks [healthChunk].XStart * (1 - chunkPerc);
			}

			/// <summary>
			/// the current height start health amount
			/// </summary>
			public double HealthStart {
				get;
				private set;
			}

			/// <summary>
			/// the current health amount
			/// </summary>
			public double HealthAmount {
				get;
				private set;
			}

			/// <summary>
			/// The index of this healthbar (currently bars go from low to high)
			/// </summary>
			public int Index  {
				get;
				private set;
			}

			/// <summary>
			/// Number of chunks overriden
			/// </summary>
			public int NumChunks	{
				get {
					return numChunks;
				}
			}
		}

		/// <summary>
		/// Each layer of inner bars
		/// </summary>
		private static InnerBarGraphics[] BarLayers = new InnerBarGraphics[] { 
			new InnerBarGraphics() { Bar = "HealthBarRed", LightBar = "HealthBarRedLight" },
			new InnerBarGraphics() { Bar = "HealthBarYellow", LightBar = "HealthBarYellowLight" }
		};

		/// <summary>
		/// end width in px for health bars that are not for chunks, these bars are nine slice
		/// with respect to the bar width
		/// </summary>
		private float endWidth = 8;
		private static TweenGroup fadeTweenGroup = new TweenGroup();

		/// <summary>
		/// Create a new bar with the default outer bar clip
		/// </summary>
		public MonsterHealthBar() : this(DefaultOuterBarClip, Vector2.zero)
		{
		}

		/// <summary>
		/// Create a new bar with a given outer bar clip
		/// </summary>
		public MonsterHealthBar(string outerBarClip) : this(outerBarClip, Vector2.zero)
		{
		}

		/// <summary>
		/// Create a new bar with a padding around the drawable
		/// </summary>
		public MonsterHealthBar(string outerBarClip, Vector2 padding) : base()
		{
			SetOuterBarClip(outerBarClip, padding);

			barHolder.addChild(outerBar);
			barHolder.addChild(innerBarHolder);
			addChild(monsterNameShadow);
			addChild(monsterName);
		
			addChild(barHolder);
		}

		/// <summary>
		/// Dictionary of image clip to pools
		/// </summary>
		private Dictionary<string, ObjectPool<Drawable, string>> chunkOverlayPool = new Dictionary<string, ObjectPool<Drawable, string>>();

		/// <summary>
		/// Dictionary of chunk index to overlay drawable
		/// </summary>
		private Dictionary<int, Drawable> chunkOverlays = new Dictionary<int, Drawable>();

		/// <summary>
		/// last overlay chunk shown
		/// </summary>
		private int lastOverlayChunk = -1;

		/// <summary>
		/// Get the currently displayed health bar index based on health
		/// </summary>
		public int GetBarIndex(double useHealth)
		{
			for (int i = 0; i < innerBars.Count; i++) {
				// A value on a boundary maps to the lower bar. Values above all bars map to the
				// last bar, and an empty list gives -1.
				if (useHealth <= innerBars [i].HealthStart + innerBars [i].HealthAmount) {
					return i;
				}
			}

			return innerBars.Count - 1;
		}

		/// <summary>
		/// Get a chunk overlay either from pool or create new
		/// </summary>
		/// <returns>The chunk overlay.</returns>
		public Drawable GetChunkOverlay()
		{
			if (!chunkOverlayPool.ContainsKey(chunkInfo.OverlayClip))
			{
				chunkOverlayPool.Add(chunkInfo.OverlayClip, new ObjectPool<Drawable, string>());
			}

			Drawable retVal = chunkOverlayPool[chunkInfo.OverlayClip].GetNextObject(chunkInfo.OverlayClip);
			// Pooled overlays may still carry ReturnChunkOverlay from a break animation. Without
			// this reset, a persistent overlay would return itself to the pool when its animation
			// ends.
			retVal.AnimationCompleted = null;
			return retVal;
		}

		/// <summary>
		/// Return an overlay
		/// </summary>
		/// <param name="d">The drawable to return</param>
		public void ReturnChunkOverlay(Drawable d)
		{
			d.stop();
			d.RemoveFromParent();

			if (chunkOverlayPool.ContainsKey(d.GraphicName))
			{
				chunkOverlayPool[d.GraphicName].ReturnObject(d);
			}
		}

		/// <summary>
		/// Clear the current valid chunk overlay
		/// </summary>
		private void ClearCurrentChunkOverlay()
		{
			if (currentChunkOverlay != null)
			{
				ReturnChunkOverlay(currentChunkOverlay);
				currentChunkOverlay = null;
			}	
		}

		/// <summary>
		/// Do a single chunk overlay break
		/// </summary>
		private void DoChunkOverlayBreak(int chunkIndex)
		{
			Drawable overlay = GetChunkOverlay();
			overlay.Alpha = 1;
			overlay.SetSequence(1, 0, false);
			overlay.StopAtEnd = true;
			overlay.AnimationCompleted = new Action<Drawable>(ReturnChunkOverlay);
			overlay.gotoAndPlay(0);

			overLayer.addChild(overlay);
			overlay.X = GetChunkOverlayX(chunkIndex);
			overlay.Y = GetChunkOverlayY();
		}

		/// <summary>
		/// Gets the x position of the chunk overlay 
		/// </summary>
		/// <returns>The chunk overlay x.</returns>
		private float GetChunkOverlayX(int chunkIndex)
		{
			// This is the middle of the chunk between its two separator positions, plus 1. Chunk
			// 0's left edge is 0, so the sum adds a separator width there. For example, positions
			// 8 and 43 with separator 2 give 27.5.
			return (innerBars[currentTweenBarIndex].GetChunkSepPosition(chunkIndex) + chunkSeparator.Width) * .5f + innerBars[currentTweenBarIndex].GetChunkSepPosition(chunkIndex + 1) * .5f + 1;
		}

		/// <summary>
		/// Gets the Y position of the chunk overlay
		/// </summary>
		/// <returns>The chunk overlay y.</returns>
		private float GetChunkOverlayY()
		{			
			InnerPercentClip.GraphicInfo gi = innerBars[currentTweenBarIndex].Bar.BarGraphicInfo;
			return gi.PixelRect.height * .5f + 2;
		}

		/// <summary>
		/// Do a wiggle if there is a current chunk overlay
		/// </summary>
		public void ChunkWiggle()
		{
			if (currentChunkOverlay != null)
			{
				currentChunkOverlay.StopAtEnd = true;
				currentChunkOverlay.SetSequence(2, 0, false);
				currentChunkOverlay.gotoAndPlay(0);
			}
		}

		/// <summary>
		/// Add the overlay for the current chunk (for constant state switching)
		/// </summary>
		private void AddCurrentChunkOverlay()
		{
			if (withChunks && chunkInfo.OverlayClip != null)
			{
				int hasChunk = innerBars[currentTweenBarIndex].GetHealthChunk(health);
				bool newChunk = (lastOverlayChunk != hasChunk);
				lastOverlayChunk = hasChunk;

				if (currentChunkOverlay == null)
				{
					currentChunkOverlay = GetChunkOverlay();
					overLayer.addChild(currentChunkOverlay);
				}

				currentChunkOverlay.X = GetChunkOverlayX(hasChunk);
				currentChunkOverlay.Y = GetChunkOverlayY();
				// Every call resets the overlay to sequence 0 frame 0, which cuts off a wiggle in
				// progress.
				currentChunkOverlay.SetSequence(0, 0, false);
				currentChunkOverlay.gotoAndStop(0);

				if (newChunk)
				{
					// A new chunk fades its overlay in over 0.4s. Staying in the same chunk stops
					// any fade and shows the overlay at full alpha.
					currentChunkOverlay.Alpha = 0;
					overlayFadeTween = fadeTweenGroup.AddNew(
						(float v) =>
						{
							// The overlay can be cleared while the fade runs, and this reads the
							// field, not a captured drawable.
							if (currentChunkOverlay != null)
							{
								currentChunkOverlay.Alpha = v;
							}
						}, null, SimpleTween.EaseLinear, 0, 1, 0.4f);
				}
				else
				{
					if (overlayFadeTween != null)
					{
						overlayFadeTween.Stop();
					}

					overlayFadeTween = null;
					currentChunkOverlay.Alpha = 1;
				}
			}
			else
			{
				ClearCurrentChunkOverlay();
			}
		}

		/// <summary>
		/// Return the currenly displayed health value
		/// </summary>
		public double Health {
			get {
				return health;
			}
		}

		/// <summary>
		/// Sets the init'd bar graphics overriden by def values
		/// </summary>
		public void Init(MonsterDef monsterDef, double health, float? barWidth = null, ChunkInfo chunkInfo = null, int numBars = 1, InnerBarGraphics overrideBar = null)
		{
			CancelOverlays();
			this.monsterDef = monsterDef;

			// Only as many bars as BarLayers entries, even when an override supplies the graphics.
			numBars = Math.Min(numBars, BarLayers.Length);

			// True when the old or new call has an override. All bars are then returned and
			// rebuilt, since the clip names may differ. With no override either time, existing
			// bars matching BarLayers are kept.
			bool overrideBarsChanged = this.overrideBar != null || overrideBar != null;
			this.overrideBar = overrideBar;
			this.chunkInfo = chunkInfo;
			if (chunkInfo == null) {
				numTotalChunks = 1;
				withChunks = false;
			} else {
				withChunks = true;
				// With no chunk count, there is one chunk per whole health point. The value is
				// truncated, so 12.7 becomes 12.
				numTotalChunks = chunkInfo.NumChunks ?? (int)health;
				chunkSeparator = chunkInfo.Separator;
			}

			maxHealth = health;

			// get rid of chunks
			RemoveChunkLines();

			this.barWidth = barWidth ?? DefaultBarWidth;

			if (withChunks)
			{
				// This runs twice because endWidth depends on barWidth and barWidth may grow. Each
				// middle chunk per bar must get at least MinSize plus a separator. For example,
				// width 96 with 20 chunks, 1 bar, MinSize 4 and separator 2 gives endWidth 8 and
				// width 124.
				endWidth = (float)Math.Max(8, (this.barWidth / ((double)numTotalChunks / (double)numBars)));
				this.barWidth = (float)Math.Max(this.barWidth, endWidth * 2 + (chunkSeparator.MinSize + chunkSeparator.Width) * ((float)numTotalChunks / (float)numBars - 2));
				endWidth = (float)Math.Max(8, this.barWidth / (((float)numTotalChunks / (float)numBars)));
				this.barWidth = (float)Math.Max(this.barWidth, endWidth * 2 + (chunkSeparator.MinSize + chunkSeparator.Width) * ((float)numTotalChunks / (float)numBars - 2));
			}

			// trim bars if necessary
			while (innerBars.Count > numBars || (overrideBarsChanged && innerBars.Count>0))
			{
				InnerBar bar = innerBars.Last();
				innerBars.RemoveAt(innerBars.Count - 1);
				ReturnBar(bar.Bar);
				ReturnBar(bar.LightBar);
			}

			// add bars if necessary
			while (innerBars.Count < numBars)
			{
				int index = innerBars.Count;
				InnerBarGraphics curBarLayer = overrideBar != null ? overrideBar : BarLayers [index];
				InnerBar newBar = new InnerBar(this, curBarLayer.Bar, curBarLayer.LightBar);

				innerBars.Add(newBar);
				// LightBar goes in before Bar, so the solid bar comes later in the child order
				// than its lighter trail.
				innerBarHolder.addChild(newBar.LightBar);
				innerBarHolder.addChild(newBar.Bar);
			}
			
			// This must follow the barWidth and endWidth updates, because SetBarDetails reads them
			// along with chunkSeparator.
			UpdateBarDetails(numBars);

			healthTween.Stop();

			string displayName = monsterDef == null ? string.Empty : monsterDef.Name + " Lvl " + monsterDef.Level;
			monsterName.SetText(displayName, "Tiamat14", "left");
			monsterNameShadow.SetText(displayName, "Tiamat14", "left");
			if (GameSettings.IsConsole) {
				// Consoles re-set the same text in a larger font.
				monsterName.SetText(monsterName.GetText(), "Tiamat18", "left");
				monsterNameShadow.SetText(monsterNameShadow.GetText(), "Tiamat18", "left");
			}
			monsterNameShadow.Tint = Color.black;
			monsterName.X = (this.barWidth - monsterName.TextWidth) / 2;
			monsterName.Y = -monsterName.TextHeight;
			
			monsterNameShadow.X = monsterName.X + 1;
			monsterNameShadow.Y = monsterName.Y + 1;
			monsterName.Visible = true;
			monsterNameShadow.Visible = true;

			// show will be handled from set function
			SetHealth(health, false, true);
			// Init always leaves the bar hidden; a later SetHealth with show true reattaches it.
			Hide();
			
			// barHolder sits at the bar's centre, so the pulse scaling in PulseHealthBar acts
			// around that point.
			barHolder.X = (this.barWidth * .5f);
			barHolder.Y = BarHeight * .5f;
			// This cancels barHolder's offset, so overlay positions use this widget's own origin.
			overLayer.X = -barHolder.X;
			overLayer.Y = -barHolder.Y;
		}

		/// <summary>
		/// Hide the monster name.
		/// </summary>
		public void HideName()
		{
			monsterName.Visible = false;
			monsterNameShadow.Visible = false;
		}

		/// <summary>
		/// Every bar has a separate max health but this lets us keep it at a constant progression
		/// </summary>
		private void UpdateBarDetails(int numBars)
		{
			int chunksPerBar = 1;
			if (withChunks)
			{
				chunksPerBar = (int)Math.Floor((double)numTotalChunks / (double)numBars);
			}

			double prevHealth = 0;			
			for (int i = 0; i < innerBars.Count; i++)
			{
				double barHealthAmount = maxHealth / numBars;
				int numChunks = 1;
				if (withChunks)
				{
					// Chunks are split by floor, and the last bar takes the remainder. For
					// example, 7 chunks over 2 bars gives 3 and 4, with each bar's health in
					// proportion (3/7 and 4/7 of max).
					numChunks = i < innerBars.Count - 1 ? chunksPerBar : numTotalChunks - chunksPerBar * (numBars - 1);
					double healthPerChunk = maxHealth / numTotalChunks;
					barHealthAmount = numChunks * healthPerChunk;
				}

				innerBars[i].SetBarDetails(i, prevHealth, barHealthAmount, numChunks);
				prevHealth += barHealthAmount;
			}
		}

		/// <summary>
		/// cancels, returns and clears all end chunk overlays currently showing.
		/// </summary>
		private void CancelOverlays()
		{
			if (overlayFadeTween != null)
			{
				overlayFadeTween.Stop();
				overlayFadeTween = null;
			}

			lastOverlayChunk = -1;

			ClearCurrentChunkOverlay();
		}

		/// <summary>
		/// Change the max health of the bar.
		/// </summary>
		public void SetMaxHealth(double maxHealth, double health)
		{
			CancelOverlays();
			this.maxHealth = maxHealth;
			
			if (chunkInfo != null)
			{
				numTotalChunks = chunkInfo.NumChunks ?? (int)maxHealth;
				chunkSeparator = chunkInfo.Separator;
				RemoveChunkLines();
			}
		
			UpdateBarDetails(innerBars.Count);
			SetHealth(health, false, false);
		}

		/// <summary>
		/// Removes the existing chunk lines and returns them to the pool
		/// </summary>
		private void RemoveChunkLines()
		{
			while (chunkLines.Count > 0)
			{
				Drawable curLine = chunkLines.Last();
				chunkLines.RemoveAt(chunkLines.Count - 1);
				curLine.RemoveFromParent();

				if (chunkLinePool.ContainsKey(curLine.GraphicName))
				{
					chunkLinePool[curLine.GraphicName].ReturnObject(curLine);
				}
			}
		}		

		/// <summary>
		/// Makes the bar's various componenet parents visible.
		/// </summary>
		public void Show()
		{
			barHolder.addChild(outerBar);
			barHolder.addChild(innerBarHolder);
			barHolder.addChild(overLayer);
		}

		/// <summary>
		/// calculate how wide a given chunk граф should be
		/// </summary>
		private static float GetChunkXInternal(int health, int maxHealth, int numChunks, float innerBarFullWidth, float endWidth)
		{
			if (health <= 0)
			{
				return 0;
			}
			else if (health == maxHealth)
			{
				return innerBarFullWidth;
			}
			// Two chunk bars get special case to match real life (but stupid) chunk grafs
			else if (maxHealth == 2 && health == 1)
			{
				return innerBarFullWidth * .5f;
			}

			float wallSpace = (innerBarFullWidth - endWidth * 2);
			float chunkWidth = (wallSpace) / (maxHealth - 2);
			return endWidth + (health - 1) * chunkWidth;
		}

		/// <summary>
		/// convenience getter for where painted bar space begins
		/// </summary>
		private float InnerBarFullWidth
		{
			get {
				return barWidth - InnerBarPaddingX * 2;
			}
		}

		/// <summary>
		/// Get the width of the outer bar
		/// </summary>
		public float BarWidth	{
			get {
				return barWidth;
			}
		}

		/// <summary>
		/// Get the height of the outer bar
		/// </summary>
		public float BarHeight
		{
			get {
				return outerBar.Height;
			}
		}

		/// <summary>
		/// Return whether the bar is currently visible
		/// </summary>
		public bool IsBarShowing	{
			get {
				return outerBar.HasParent;
			}
		}

		/// <summary>
		/// simple enum for types of graphic bars
		/// </summary>
		private enum BarType
		{
			Bar,
			LightBar
		}
		
		/// <summary>
		/// update display health from parameter.  Don't allow real health to be misrepresented
		/// no tweened regression for now, not sure if needed or wanted
		/// </summary>
		private void UpdateDisplayHealth(double val)
		{
			currentDisplayHealth = val;

			// Only the light bar follows the display value. The solid bar is set to the target
			// health in SetHealth and the tween steps.
			UpdateBars(BarType.LightBar, currentDisplayHealth);
			UpdateChunks();
		}

		/// <summary>
		/// Hide the overall monster health bar.
		/// </summary>
		public void Hide()
		{
			outerBar.RemoveFromParent();
			innerBarHolder.RemoveFromParent();
			overLayer.RemoveFromParent();

			// This syncs the display value with real health, so showing again does not replay an
			// old trailing drain.
			currentDisplayHealth = health;
			healthTween.Stop();
		}


		/// <summary>
		/// Set outerBar to use a new graphic clip and clip padding
		/// </summary>
		public void SetOuterBarClip(string outerBarClip, Vector2 padding = new Vector2())
		{
			// set bar to be static for the moment
			outerBar.LoadFromGraphicName(outerBarClip, -1, -1);
			outerBar.NineRect = new Rect(0.45f, 0.4f, 0.55f, 0.6f);
			outerBar.ResetNineSliceSize();
			this.padding = padding;
		}
		
		/// <summary>
		/// Add a debug.
		/// </summary>
		public void AddDebug(string debugStr)
		{
			if (debug == null)
			{
				debug = new Drawable();
			}
			
			addChild(debug);
			debug.SetText(debugStr, "Verdana12", "left");
			debug.Y = 40;
		}

		/// <summary>
		/// Set the health with or with tweening for the display health variable
		/// </summary>
		/// <param name="health">The current monster health</param>
		/// <param name="tween">whether to tween to the new value</param>
		/// <param name="show">If true Show the healthbar after setting it</param>
		public void SetHealth(double health, bool tween, bool show = true)
		{
			health = Math.Max(0, health);
			// Gains never tween, so the light trail never has to lag below the solid bar.
			if (health > currentDisplayHealth) {
				tween = false;
			}

			if (show) {
				Show ();
			}

			innerBarHolder.X = InnerBarPaddingX - barWidth * .5f;
			innerBarHolder.Y = InnerBarPaddingY - BarHeight * .5f;
			// The frame extends padding.x past barWidth on each side.
			outerBar.Width = barWidth + padding.x * 2;
			outerBar.X = -padding.x - barWidth * .5f;
			outerBar.Y = -padding.y - BarHeight * .5f;

			this.health = health;

			healthTween.Stop();
			if (tween)
			{
				double diff = Math.Abs(health - currentDisplayHealth) / maxHealth;
				// if setting to zero jump to smallest value if theres energy
				if (health <= 0 && diff > .5f) {
					// The display restarts at the top of bar 0 so the drain plays only inside the
					// lowest bar. For example, 100 to 0 of max 100 with two 50-health bars starts
					// at 50.
					currentTweenBarIndex = 0;
					currentDisplayHealth = innerBars [0].HealthAmount;
					diff = Math.Abs (health - currentDisplayHealth) / maxHealth;
				}
				// Duration grows with the share of max health lost. For example, a 40% drop takes
				// 0.4 * 0.2 + 0.2 = 0.28s.
				allHealthTweensTime = diff * .2 + .2;

				// if death make it go faster so as not to lag combat in a buzy situation
				if (health <= 0) {
					allHealthTweensTime = Math.Min (allHealthTweensTime, .13);
				}

				DoNextBarTween(GetBarIndex (currentDisplayHealth));

				// The persistent overlay goes when the target leaves its chunk.
				// AddCurrentChunkOverlay recreates it when the final leg ends.
				if (innerBars[currentTweenBarIndex].GetHealthChunk(health) != lastOverlayChunk)
				{
					ClearCurrentChunkOverlay();
				}
			}
			else
			{
				// The index must be set before the updates below, because they all read it.
				currentTweenBarIndex = GetBarIndex(health);

				UpdateDisplayHealth(health);
				UpdateBars(BarType.Bar, health);

				AddCurrentChunkOverlay();
			}
			
			UpdateChunks();
		}

		/// <summary>
		/// Do a tween animation from maximum to this bar's health stat
		/// </summary>
		private void DoNextBarTween(int currentTweenBarIndex)
		{
			this.currentTweenBarIndex = currentTweenBarIndex;
			UpdateBars(BarType.Bar, this.health);
			DoNextBarTweenInternal();
		}

		/// <summary>
		/// Do a tween forward through healthbars
		/// </summary>
		private void DoNextBarTween()
		{
			currentTweenBarIndex--;
			// This is reset because chunk indices from the bar above mean nothing in this lower
			// bar, and keeping them would trigger wrong breaks.
			lastOverlayChunk = -1;
			UpdateBars(BarType.Bar, health);
			DoNextBarTweenInternal();
		}

		/// <summary>
		/// Principal engine that controls tweening towards new health amounts
		/// </summary>
		private void DoNextBarTweenInternal()
		{
			double nextHealthStart = innerBars[currentTweenBarIndex].HealthStart;
			if (health < nextHealthStart && currentTweenBarIndex > 0)
			{
				// A drop that crosses below this bar only tweens to the bar's start this leg, and
				// takes a share of the time equal to its share of the drop. For example, from 80
				// to 20 with start 50 and 0.32s left, this leg takes 0.16s and 0.16s is kept for
				// lower bars.
				double perc = (currentDisplayHealth - nextHealthStart) / (currentDisplayHealth - health);
				double barButtonTime = allHealthTweensTime * perc;
				allHealthTweensTime -= barButtonTime;
	
				healthTween.Init(UpdateDisplayHealth, SimpleTweenDouble.EaseLinear, currentDisplayHealth, nextHealthStart, (float)barButtonTime);
				healthTween.OnFinish = DoNextBarTween;
			}
			else
			{
				// Final leg, eased out, uses all remaining time and then restores the chunk
				// overlay.
				healthTween.Init(UpdateDisplayHealth, SimpleTweenDouble.QuadEaseOut, currentDisplayHealth, health, (float)allHealthTweensTime);
				healthTween.OnFinish = AddCurrentChunkOverlay;
			}

			// say goodbye to overlays we are going past
			int newChunk = innerBars[currentTweenBarIndex].GetHealthChunk(health); 
			// Break animations play at tween start for every chunk from the last overlaid one down
			// to just above the target. For example, last 3 and new 1 break 3 and 2. A value of -1
			// means no chunk is known, so nothing breaks.
			if (lastOverlayChunk != -1 && lastOverlayChunk > newChunk)
			{
				for(int i = lastOverlayChunk; i > newChunk; i--)
				{
					DoChunkOverlayBreak(i);
				}
			}
		}

		/// <summary>
		/// Controls how the taper / bar / lightbar transitions.
		/// </summary>
		private void UpdateBars(BarType barType, double useHealth)
		{
			foreach (InnerBar ib in innerBars)
			{							
				InnerPercentClip clip = (barType == BarType.Bar ? ib.Bar : ib.LightBar);
								
				// Bars below the one being tweened are always drawn full, so the layer under the
				// active one stays filled.
				if (ib.Index >= currentTweenBarIndex) 
				{
					clip.UpdateBar(InnerBarFullWidth, ib.GetXValue(useHealth), endWidth);
				}
				else	
				{
					clip.UpdateBar(InnerBarFullWidth, InnerBarFullWidth, endWidth);
				}
			}
		}

		/// <summary>
		/// update / add the chunk separate clips to the right chunk positions based on display health with respect to the current bar
		/// </summary>
		private void UpdateChunks()
		{			
			if (withChunks)
			{
				int numChunks = innerBars[currentTweenBarIndex].NumChunks;
				double perChunkHealth = innerBars[currentTweenBarIndex].HealthAmount / numChunks;
				// Separators are drawn only where the current bar still has health, capped at one
				// fewer than its chunk count. For example, 4 chunks over 100 health at display 30
				// gives ceil(1.2) = 2 separators.
				int shouldHaveChunks = Math.Min(numChunks - 1, (int)Math.Ceiling((currentDisplayHealth - innerBars[currentTweenBarIndex].HealthStart) / perChunkHealth));

				if (currentTweenBarIndex > 0)
				{
					// health bars behind current bar always have all chunks displayed.  This code should not run
					shouldHaveChunks = numChunks - 1;
				}

				if (!chunkLinePool.ContainsKey(chunkSeparator.ClipName))
				{
					chunkLinePool.Add(chunkSeparator.ClipName, new ObjectPool<Drawable, string>());
				}
				
				// remove and rebuild all chunks not correct for current graphic type
				for (int i = 0; i < Math.Max(shouldHaveChunks, chunkLines.Count); i++)
				{
					bool remove = false;
					bool add = false;

					// bar should not have this chunk
					if (i >= shouldHaveChunks)
					{
						remove = true;
					}
					// bar should have this chunk, but doesnt already
					else if (i >= chunkLines.Count)
					{
						add = true;
					}
					// bar has this chunk, but its not the correct image type
					else if (chunkLines[i].GraphicName != chunkSeparator.ClipName)
					{
						remove = true;
						add = true;
					}

					// need to remove old chunk and return to pool
					if (remove && i < chunkLines.Count)
					{
						chunkLines[i].RemoveFromParent();
						if (chunkLinePool.ContainsKey(chunkLines[i].GraphicName))
						{
							chunkLinePool[chunkLines[i].GraphicName].ReturnObject(chunkLines[i]);
						}
					}
					// add new chunk which is correct width with respect to the current bar.
					if (add && i < shouldHaveChunks)
					{
						Drawable newChunkLine = chunkLinePool[chunkSeparator.ClipName].GetNextObject(chunkSeparator.ClipName);
						
						if (i < chunkLines.Count) {
							chunkLines [i] = newChunkLine;
						} else {
							chunkLines.Add(newChunkLine);
						}
					}

					if(i < shouldHaveChunks)
					{
						// This cancels innerBarHolder's vertical padding.
						chunkLines[i].Y = -InnerBarPaddingY;
						innerBarHolder.addChild(chunkLines[i]);

						// Line i sits in the gap after chunk i.
						chunkLines[i].X = innerBars[currentTweenBarIndex].GetChunkSepPosition(i + 1);
					}
				}

				if (chunkLines.Count > shouldHaveChunks)
				{
					// Surplus entries were already returned to the pool in the loop and only need
					// dropping from the list.
					chunkLines.RemoveRange(shouldHaveChunks, chunkLines.Count - shouldHaveChunks);
				}
			}
		}

		/// <summary>
		/// tween to make a damage pulse
		/// </summary>
		private static float PulseTween(float t, float b, float c, float d)
		{
			// b and c are ignored. Scale rises linearly from 1 to 1.15 over the first 30% of the
			// duration, then eases back to 1 over the remaining 70%, which is 0.24s up and 0.56s
			// down for 0.8s.
			t /= d;
			if (t < .3f)
			{
				return SimpleTween.EaseLinear(t, 1, .15f, .3f);
			}
			t -= .3f;
			return SimpleTween.QuadEaseOut(t, 1.15f, -.15f, .7f);
		}

		/// <summary>
		/// for tweening in a healthbar pulse
		/// </summary>
		private static TweenGroup pulseHealthBarTweens = new TweenGroup();

		/// <summary>
		/// tween the healthbar added for damage effects
		/// </summary>
		public void PulseHealthBar()
		{
			pulseHealthBarTweens.AddNew(
				(float v) =>
				{
					barHolder.ScaleX = barHolder.ScaleY = v;
				}, 
				() => { barHolder.ScaleX = barHolder.ScaleY = 1; }, 		
				PulseTween, 0, 1, .8f);
		}
	}

}
