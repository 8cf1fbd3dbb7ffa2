/*
 * Builds and updates the mesh of a Unity object that draws 2D sprites: animation frames from
 * sequence definitions, nine-slice frames, tiled or gradient boxes with optional holes,
 * bitmap-font text spread over extra layer drawables, and caller-filled custom meshes. Each
 * builder fills the shared vertices, UVs, colors and triIndices arrays, which are sized by
 * ChangeBufferSize or SizeForCustomMesh, and then pushes them to the Unity Mesh through
 * RefreshMesh, which also records meshBounds. Tint, alpha and per-range override colors are
 * written back into the color array by UpdateVertexColors. Materials come from MaterialCache,
 * looked up by material type, texture and the stencil and blend parameters, so masking, greyscale,
 * additive and z-test changes rebuild the material through ResetCurrentFrame. A temporary frame
 * swaps in a pooled mesh and a temporary material, and most builders call RemoveTemporaryFrame
 * first so the saved mesh is back in place before they rebuild it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

using System;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;

#pragma warning disable 0162 // Disable unreachable code warnings

using Color = UnityEngine.Color;

namespace UnityGameEngine.Display
{
	/// <summary>
	/// Unity component whose Awake adds its own MeshFilter and MeshRenderer, so the sprite keeps no
	/// mesh setup outside this class.
	/// </summary>
	public class SimpleSprite : MonoBehaviour
	{
		/// <summary>
		/// Empty; all setup runs in Awake once Unity attaches the component.
		/// </summary>
		public SimpleSprite ()
		{
		}

		/// <summary>
		/// Vertex index range, start inclusive and end exclusive, whose RGB UpdateVertexColors
		/// replaces with color; alpha keeps the tinted value.
		/// </summary>
		struct OverrideColor {
			public int start;
			public int end;
			public Color color;

			public OverrideColor(int s, int e, Color c){
				start = s;
				end = e;
				color = c;
			}
		}

		protected List<SpriteSequenceDef>	sequences 		= new List<SpriteSequenceDef> ();
		protected MeshFilter		meshFilter		= null;
		protected MeshRenderer meshRenderer = null;
		protected Mesh				mesh			= null;
		protected Vector3[]			vertices		= null;
		protected int[]				triIndices		= null;
		protected Vector2[]			UVs				= null;
		protected Color[]			colors			= null;
		/// <summary>
		/// Per-vertex color multipliers, such as a box gradient or custom-mesh colors; while null,
		/// UpdateVertexColors writes the plain final color. ClearSpriteInfo and SetSequence reset
		/// it to null.
		/// </summary>
		protected Color[]			baseColors		= null;
		public Transform 	gameObjTransform	= null;
		private GameObject			gameObj			= null;
		
		/// <summary>
		/// Forces SetFrameNormal and SetNineSliceFrame to rebuild even when the same frame index is
		/// asked for again; the text area setters raise it.
		/// </summary>
		private bool				frameDirty		= false;
		/// <summary>
		/// Logical size in pixel units: HasSize and InternalCoordsSize read it while the renderer
		/// is off, and nine-slice frames stretch to it.
		/// </summary>
		private float				customSpriteWidth	= 0;
		private float				customSpriteHeight	= 0;
		/// <summary>
		/// Texture size divided by GraphicFactory's texture scale; multiplying a UV rect size by it
		/// gives the quad size in pixel units.
		/// </summary>
		public Vector2				textureSize = new Vector2(0, 0);
		public bool				useNine = false;
		

		private Rect				meshBounds = new Rect();

		public Material				material;
		
		/// <summary>
		/// Shared by all instances and loaded once, by the first Awake that finds it null.
		/// </summary>
		private static Material	defaultMaterial = null;
		
		/// <summary>
		/// Together with parameters and the texture, this forms the MaterialCache lookup, so
		/// changing either requires a new material from ResetCurrentFrame.
		/// </summary>
		private MaterialCache.MaterialType materialType;
		private MaterialParameters parameters = new MaterialParameters();
		private bool noOverwrite = false;

		public bool Loaded = true;

		public Mesh GetMesh() {
			EnsureMesh();
			return mesh;
		}
		public Vector3[] GetVertices() {
			return vertices;
		}
		/// <summary>
		/// Keeps the caller's array by reference and leaves UVs and triangles as they are, so the
		/// new array must have the same vertex count the triangles index.
		/// </summary>
		public void SetVertices(Vector3[] verticies)
		{
			EnsureMesh();
			this.vertices = verticies;
			mesh.vertices = vertices;
			// Passing true recalculates the bounds from the new vertices before meshBounds is read
			// from them.
			SetMeshBounds(true);
		}
		public Vector2[] GetUVs() {
			return UVs;
		}
		public int[] GetTriIndices() {
			return triIndices;
		}
		public void SetVerticesUVs(Vector3[] vertices, Vector2[] UVs)
		{
			EnsureMesh();
			this.vertices = vertices;
			this.UVs = UVs;
			mesh.vertices = vertices;
			mesh.uv = UVs;
			SetMeshBounds(true);
		}
		public void SetVerticesUVsTris(Vector3[] vertices, Vector2[] UVs, int[] triIndices) {
			EnsureMesh();
			this.vertices = vertices;
			this.UVs = UVs;
			this.triIndices = triIndices;
			mesh.vertices = vertices;
			mesh.uv = UVs;
			mesh.triangles = triIndices;
			SetMeshBounds(true);
		}
		
		/// <summary>
		/// Allocated lazily to the current color count. Color is a struct whose default is
		/// (0,0,0,0), so a fresh array makes UpdateVertexColors produce transparent black until the
		/// caller fills it.
		/// </summary>
		public Color[] GetCustomColors() {
			if (baseColors == null) {
				baseColors = new Color[colors.Length];
			}
			return baseColors;
		}
		
		/// <summary>
		/// The setter caches the transform of the new object, or null, so gameObjTransform always
		/// follows gameObj.
		/// </summary>
		public GameObject GameObj
		{
			get
			{
				return gameObj;
			}
			set
			{
				gameObj = value;
				if (gameObj != null) {
					gameObjTransform = gameObj.transform;
				}
				else
				{
					gameObjTransform = null;
				}
			}
		}
		
		/// <summary>
		/// Children are detached first so they are not destroyed along with gameObj; then the mesh
		/// components and the mesh instance are destroyed as well.
		/// </summary>
		public void DestroyGameObject()
		{
			gameObj.transform.DetachChildren();
			Destroy(gameObj);
			if(meshFilter != null) 
				Destroy(meshFilter);
			if(meshRenderer != null)
				Destroy(meshRenderer);
			if(mesh != null)
				Destroy(mesh);
		}
		
		public void SetLayer(int layer)
		{
			gameObj.layer = layer;
		}
		
		/// <summary>
		/// Depth-first over the whole transform hierarchy; a null object ends that branch and null
		/// children are skipped.
		/// </summary>
		protected void SetLayerRecursively(GameObject obj, int newLayer)
		{
			if (null == obj)
			{
				return;
			}

			obj.layer = newLayer;

			foreach(Transform child in obj.transform)
			{
				if (null == child)
				{
					continue;
				}
				SetLayerRecursively(child.gameObject, newLayer);
			}
		}

		public bool FrameDirty
		{
			get
			{
				return frameDirty;
			}
			set
			{
				frameDirty = value;
			}
		}

		/// <summary>
		/// True while the mesh renders, or when both custom dimensions are positive, as set by a
		/// box, a frame or SetWidth and SetHeight.
		/// </summary>
		public bool HasSize
		{
			get {
				return IsRendererEnabled || (customSpriteWidth > 0 && customSpriteHeight > 0);
			}
		}

		public Rect InternalCoordsSize
		{
			get
			{
				if (IsRendererEnabled) {
					return meshBounds;
				}
				// Height is negated because sprites grow downward from their origin in negative y;
				// a 100 by 40 custom size gives Rect(0, 0, 100, -40).
				return new Rect(0, 0, customSpriteWidth, -customSpriteHeight);
			}
		}

		public void SetWidth(float width) {
			customSpriteWidth = width;
		}

		public void SetHeight(float height) {
			customSpriteHeight = height;
		}

		/// <summary>
		/// Wrap area that SetText hands to the font and puts into its cache key; both setters raise
		/// frameDirty.
		/// </summary>
		private float _textAreaWidth = 800;
		private float _textAreaHeight = 300;
		public float TextAreaWidth { 
			get {
				return _textAreaWidth;
			}
			set {
				_textAreaWidth = value;
				frameDirty = true;
			}
		}
		public float TextAreaHeight {
			get {
				return _textAreaHeight;
			}
			set {
				_textAreaHeight = value;
				frameDirty = true;
			}
		}

		
		private Rect nineRect = new Rect(0, 0, 0, 0);
		/// <summary>
		/// Holds fractions of the frame's UV rect: x and y are the left and top cuts, while width
		/// and height are the positions of the right and bottom cuts, as SetNineSliceFrame reads
		/// them. Setting it switches SetFrame to nine-slice mode.
		/// </summary>
		public Rect NineRect { 
			get {
				return nineRect;
			}
			set {
				nineRect = value;
				useNine = true;
			}
		}

		private float alpha = 1.0f;
		private Color tintColor = new Color(1, 1, 1, 1);

		List<OverrideColor> overrideColors = new List<OverrideColor>();
		public float Alpha {
			get {
				return alpha;
			}
			set {
				alpha = value;
				UpdateVertexColors ();
			}
		}
		/// <summary>
		/// Only RGB is taken from the value; opacity stays under Alpha.
		/// </summary>
		public Color Tint {
			get {
				return tintColor;
			}
			set {
				tintColor.r = value.r;
				tintColor.g = value.g;
				tintColor.b = value.b;
				UpdateVertexColors ();
			}
		}
			
		/// <summary>
		/// Stores the whole tint color, but GetFinalColor reads only its RGB and takes opacity from
		/// the alpha argument.
		/// </summary>
		public void UpdateTintAndAlpha(Color tint, float alpha) {
			this.tintColor = tint;
			this.alpha = alpha;
			UpdateVertexColors ();
		}
		public Color GetFinalColor() {
			return new Color (tintColor.r, tintColor.g, tintColor.b, alpha);
		}

		public void ClearOverrideColors() {
			overrideColors.Clear();
		}
		/// <summary>
		/// Converts a character range to a glyph range, then walks the glyphs while counting quads
		/// per font layer. Each time the layer changes, or the range end is reached, it records an
		/// override on that layer's sprite (this one for layer 0, additionalTextLayers[n-1] for
		/// layer n) from the quad where the run began to the current count. With glyph layers
		/// [0,0,1,0] and range 0 to 3: quads 0 to 2 of this sprite get vertices 0 to 8, and quad 0
		/// of layer 1 gets vertices 0 to 4. The colors show only after the next UpdateVertexColors.
		/// </summary>
		public void ChangeTextRangeColor(int startCharIndex, int endCharIndex, Color color){
			if (bitmapFont == null) {
				return;
			}

			RefPair<int, int> spriteRange = GetSpriteRangeFromTextRange(startCharIndex, endCharIndex);

			if(spriteRange == null){
				return;
			}

			var layers = bitmapFont.GetFontLayers();

			int curLayer = -1;
			int curStartQuadID = -1;
			int start = spriteRange.First;
			int end = spriteRange.Second;
			var allSprites = this.bitmapFont.Sprites;
			int[] numSpritesPerLayer = new int[layers.Length];
			// The loop runs up to end inclusive so that i == end flushes the last run; when end
			// equals the glyph count, the i < Count checks stop it from indexing past the list.
			for(int i = 0;
				i <= Math.Min(allSprites.Count, end);
				i++){

				if (i >= start && i <= end) {

					// end of line range
					if (i == end || allSprites [i].Layer != curLayer) {
						if (curLayer != -1) {
							// The per-layer count only goes up at the bottom of the loop, so here
							// it is the exclusive end quad of the run on curLayer.
							int startQuad = numSpritesPerLayer[curLayer];
							SimpleSprite sprite = this;
							if (curLayer > 0) {
								sprite = additionalTextLayers [curLayer - 1].GetSprite ();
							}
							sprite.OverrideVertexColors(curStartQuadID * 4, startQuad * 4, color);
						}
						if (i < allSprites.Count) {
							curLayer = allSprites [i].Layer;
							curStartQuadID = numSpritesPerLayer [allSprites [i].Layer];
						}
					}

				} 
				if(i < allSprites.Count) {
					numSpritesPerLayer[allSprites[i].Layer]++;
				}
			}
		}


		/// <summary>
		/// Overrides pile up until ClearOverrideColors and are applied in list order, so a later
		/// range wins where ranges overlap.
		/// </summary>
		public void OverrideVertexColors(int start, int end, Color color) {
			overrideColors.Add(new OverrideColor(start, end, color));
		}

		/// <summary>
		/// Rebuilds every vertex color from tint and alpha, times baseColors when present, and then
		/// stamps override RGB over its range.
		/// </summary>
		public void UpdateVertexColors ()
		{
			Color final = this.GetFinalColor ();
			if (baseColors == null) {
				for (int v = 0; v < colors.Length; v++) {
					colors[v] = final;
				}
			} else {
				for(int v = 0;v < colors.Length;v++){
					// Color multiplication works per component, alpha included, so a base alpha of
					// 0.5 with Alpha 0.8 gives 0.4.
					colors[v] = final * baseColors[v];
				}
			}
			foreach (var oc in overrideColors) {
				// An override that starts past the array is skipped, and its end is clamped to the
				// array length.
				if (colors.Length > oc.start) {
					for(int v=oc.start;v<Math.Min(colors.Length, oc.end);v++){
						colors[v].r = oc.color.r;
						colors[v].g = oc.color.g;
						colors[v].b = oc.color.b;
					}
				}
			}
			// Pushes to the mesh only when the array length matches the mesh's vertex count.
			if (mesh != null && mesh.vertexCount == colors.Length) {
				mesh.colors = colors;
			}
		}
		
		public int NumSequences() {
			return sequences.Count;
		}

		/// <summary>
		/// Returns 0 for any index outside the list instead of throwing.
		/// </summary>
		public int GetSequenceLength(int s) {
			if (s >= 0 && s < sequences.Count) {
				return sequences[s].Length;
			}
			return 0;
		}

		/// <summary>
		/// The temporary frame is removed first because clearing it reassigns its saved material to
		/// the renderer, which would overwrite a material set before it.
		/// </summary>
		public void SetMaterial(Material mat)
		{
			this.RemoveTemporaryFrame();
			this.material = mat;
			if (meshRenderer != null) {
				meshRenderer.GetComponent<Renderer>().sharedMaterial = material;
			}
		}

		public void ClearSequences()
		{
			this.ClearSpriteInfo();
			SetRendererEnabled(false);
		}

		/// <summary>
		/// Resets the sequence and text state but keeps the buffers and the mesh, so the caller
		/// rebuilds them next.
		/// </summary>
		void ClearSpriteInfo() {
			this.RemoveTemporaryFrame();
			isText = false;
			baseColors = null;
			sequences.Clear();
			currentSeq = null;
			currentSequenceLength = 0;
			currentFrameCenter.x = 0;
			currentFrameCenter.y = 0;
		}
		
		/// <summary>
		/// Appends to the existing sequences; call ClearSequences first to replace them.
		/// </summary>
		public void SetSequences(List<SpriteSequenceDef> sequences)
		{
			this.sequences.AddRange(sequences);
		}
		public void AddSequence(SpriteSequenceDef sequence)
		{
			sequences.Add(sequence);
		}
		
		/// <summary>
		/// If reading the texture size throws, textureSize keeps its old value and the material is
		/// still looked up and applied.
		/// </summary>
		private void SetTexture(Texture2D texture)
		{
			Material mat = null;
			float scale = GraphicFactory.Instance.GetTextureScale(texture);
			try {
				textureSize.x = texture.width / scale;
				textureSize.y = texture.height / scale;
			} catch (Exception) {
				Debug.Log ("trying to access unloaded texture");
			}
			mat = MaterialCache.GetCachedMaterial(materialType, texture, parameters);
			
			
			SetMaterial(mat);
		}
		

		public bool IsMask {
			get{
				return materialType == MaterialCache.MaterialType.Mask;
			}
		}
		/// <summary>
		/// A mask that is itself nested, meaning a Mask whose stencil comparison is not Always,
		/// also counts as masked.
		/// </summary>
		public bool IsMasked {
			get {
				return materialType == MaterialCache.MaterialType.MaskedSprite || 
					( materialType == MaterialCache.MaterialType.Mask && parameters.MaskCompOp != UnityEngine.Rendering.CompareFunction.Always);
			}
		}
		/// <summary>
		/// Packs stencil values into one byte: the outer mask layer sits in the low
		/// OuterMask_NumBits bits and the inner layer is shifted above them. Layers are reduced
		/// modulo 2^bits, so with 4 bits layer 17 becomes 1. A nested mask with 4 outer and 4 inner
		/// bits, maskLayer 3 and masked layer 2, gets MaskLayer (3&lt;&lt;4)|2 = 50; it reads the
		/// outer bits and writes only the inner bits.
		/// </summary>
		public void UpdateMasking(bool isMask, int maskLayer, DrawableProperties.Masked.MaskedInfo maskedInfo) {
			if (isMask && maskedInfo.Masked) {
				//nested Local MASK
				byte m1 = (byte)((maskLayer % (int) Math.Pow (2, MaterialParameters.InnerMask_NumBits)) << MaterialParameters.OuterMask_NumBits);
				byte m2 = (byte)(maskedInfo.Layer % (int) Math.Pow (2, MaterialParameters.OuterMask_NumBits));
				parameters.MaskLayer = (byte)(m1 | m2);
				parameters.MaskCompOp = maskedInfo.Type == DrawableProperties.Masked.MaskType.Mask ? UnityEngine.Rendering.CompareFunction.Equal : UnityEngine.Rendering.CompareFunction.NotEqual;
				parameters.ReadMask = MaterialParameters.OuterMask_BitMask;
				parameters.WriteMask = MaterialParameters.InnerMask_BitMask;

				materialType = MaterialCache.MaterialType.Mask;
			} else if(isMask) {
				// A top-level mask always passes the stencil test and writes only the outer bits.
				parameters.MaskLayer = (byte) (maskLayer % (int) System.Math.Pow (2, MaterialParameters.OuterMask_NumBits));
				parameters.MaskCompOp = UnityEngine.Rendering.CompareFunction.Always;
				parameters.ReadMask = 255;
				parameters.WriteMask = MaterialParameters.OuterMask_BitMask;
				
				materialType = MaterialCache.MaterialType.Mask;
			}
			else if(maskedInfo.Masked && (int)maskedInfo.Level == 0) {
				//depth 0		Drawing Masked object (Outer)
				parameters.MaskLayer = (byte) (maskedInfo.Layer % (int) Math.Pow(2, MaterialParameters.OuterMask_NumBits) );
				// A masked object at level 0 compares only the outer bits: Equal draws inside the
				// mask and NotEqual draws outside it.
				parameters.MaskCompOp = maskedInfo.Type == DrawableProperties.Masked.MaskType.Mask ? UnityEngine.Rendering.CompareFunction.Equal : UnityEngine.Rendering.CompareFunction.NotEqual;
				parameters.ReadMask = MaterialParameters.OuterMask_BitMask;
				parameters.WriteMask = 255;

				materialType = MaterialCache.MaterialType.MaskedSprite;
			}
			else if(maskedInfo.Masked && maskedInfo.Level == DrawableProperties.Masked.MaskLevel.InnerMask) {
				//depth 1		Drawing Mask of Masked object last frame
				parameters.MaskLayer = (byte)((maskedInfo.Layer % (int) Math.Pow (2, MaterialParameters.InnerMask_NumBits)) << MaterialParameters.OuterMask_NumBits);
				// Inner-level masked objects compare only the inner bits, shifted above the outer
				// ones the same way as nested masks.
				parameters.MaskCompOp = maskedInfo.Type == DrawableProperties.Masked.MaskType.Mask ? UnityEngine.Rendering.CompareFunction.Equal : UnityEngine.Rendering.CompareFunction.NotEqual;
				parameters.ReadMask = MaterialParameters.InnerMask_BitMask;
				parameters.WriteMask = 255;

				materialType = MaterialCache.MaterialType.MaskedSprite;
			}
				else {
				// Unmasked: the stencil always passes with full read and write masks, on the plain
				// sprite material.
				parameters.MaskLayer = 0;
				parameters.MaskCompOp = UnityEngine.Rendering.CompareFunction.Always;
				parameters.ReadMask = 255;
				parameters.WriteMask = 255;
				
				materialType = MaterialCache.MaterialType.Sprite;
			}
			// The stencil state is part of the material cache lookup, so a new material is fetched
			// right away.
			ResetCurrentFrame();
		}

		/// <summary>
		/// The material is only rebuilt when the value actually changes.
		/// </summary>
		public bool Greyscale {
			get {
				return parameters.Grayscale;
			}
			set {
				if (parameters.Grayscale != value) {
					parameters.Grayscale = value;
					ResetCurrentFrame ();
				}
			}
		}

		public bool Additive {
			get {
				return parameters.AdditiveBlending;
			}
			set {
				if (parameters.AdditiveBlending != value) {
					parameters.AdditiveBlending = value;
					ResetCurrentFrame ();
				}
			}
		}

		public bool NoOverwrite {
			get {
				return noOverwrite;
			}
			set {
				noOverwrite = value;
				// Less rejects a fragment at exactly the same depth, so this sprite does not draw
				// over an equal-depth one; LessEqual lets it.
				UnityEngine.Rendering.CompareFunction f = noOverwrite ? UnityEngine.Rendering.CompareFunction.Less : UnityEngine.Rendering.CompareFunction.LessEqual;
				if (parameters.ZTest != f) {
					parameters.ZTest = f;
					ResetCurrentFrame ();
				}
			}
		}

		/// <summary>
		/// Fetches the material again for the last texture ID with the current type and parameters;
		/// through SetMaterial this also removes any temporary frame.
		/// </summary>
		public void ResetCurrentFrame() {
			Texture2D texture = GraphicFactory.Instance.GetTextureByID(TextureID);
			SetMaterial (MaterialCache.GetCachedMaterial (materialType, texture, parameters));
		}

		public bool IsRendererEnabled {
			get {
				return meshRenderer != null && meshRenderer.enabled;
			}
		}

		void SetRendererEnabled(bool enabled){
			if (meshRenderer != null) {
				meshRenderer.enabled = enabled;
			}
		}

		public void ClearCustomSize()
		{
			customSpriteWidth = 0;
			customSpriteHeight = 0;
		}

		/// <summary>
		/// Clamps the frame into the PixelRects range, so a currentFrame of -1, before any frame is
		/// set, reads rect 0.
		/// </summary>
		public void UpdateCustomSize() {
			if(currentSeq != null)
			{
				Rect rect = currentSeq.PixelRects[Math.Max(0, Math.Min(currentSeq.PixelRects.Count-1, currentFrame))];
				customSpriteWidth = rect.width;
				customSpriteHeight = rect.height;
			}
		}
		
		private Texture2D screenTexture = null;
		/// <summary>
		/// The screen is read only on the first call; later calls reuse the same texture. The box
		/// is sized in camera units, so a 1920 pixel wide screen at scale 2 gives a 960 wide box.
		/// </summary>
		public void SetAsScreenCapture()
		{
			Rect rect = new Rect(0, 0, Screen.width, Screen.height);
			if(screenTexture == null)
			{
				screenTexture = new Texture2D(
					Mathf.RoundToInt(rect.width), 
					Mathf.RoundToInt(rect.height),
					TextureFormat.RGB24, false);
				
				screenTexture.ReadPixels(rect, 0, 0, false);
				screenTexture.Apply();
			}
			float unit = 1f / EngineSettings.Default2DCamera.scale;
			SetAsBox((int)(rect.width * unit), (int)(rect.height * unit), screenTexture, false, new Rect(0, 0, 1, 1), Color.white, Color.white);
		}
		
		/// <summary>
		/// Untextured white box.
		/// </summary>
		public void SetAsBox(int width, int height)
		{
			SetAsBox(width, height, Color.white, Color.white);
		}

		public void SetAsBox(int width, int height, Color startColor, Color endColor)
		{
			// A null texture leaves the cells at width by height and skips material setup.
			SetAsBox(width, height, null, false, new Rect(), startColor, endColor);
		}

		/// <summary>
		/// The inner overload resets lastFrameTextureID to -1 whenever a texture is given, so the
		/// ID is stored after that call returns.
		/// </summary>
		public void SetAsBox(int width, int height, int textureID, bool tileTexture, Rect uv, Color startColor, Color endColor, bool pad = true, 
		                     Rect[] holeLocations = null, float scaleFactor = 1f, float padFactor = 1f)
		{
			Texture2D texture = GraphicFactory.Instance.GetTextureByID(textureID);
			SetAsBox (width, height, texture, tileTexture, uv, startColor, endColor, pad, holeLocations, scaleFactor, padFactor);
			lastFrameTextureID = textureID;
		}
		/// <summary>
		/// Splits the box into tile cells, cuts out any holes, and writes one quad per remaining
		/// cell with a vertical color gradient.
		/// </summary>
		public void SetAsBox(int width, int height, Texture2D texture, bool tileTexture, Rect uv, Color startColor, Color endColor, bool pad = true, 
		                     Rect[] holeLocations = null, float scaleFactor = 1f, float padFactor = 1f)
		{
			ClearSpriteInfo();

			// Insets the UV rect by 0.2% of its size on each side, scaled by scaleFactor and
			// padFactor; width 0.5 gives x += 0.001 and width -= 0.002. y moves down because the
			// rect's y is its top edge.
			if (pad) {
				uv.x += uv.width * 0.002f * scaleFactor * padFactor;
				uv.width -= uv.width * 0.004f * scaleFactor * padFactor;
				uv.y -= uv.height * 0.002f * scaleFactor * padFactor;
				uv.height -= uv.height * 0.004f * scaleFactor * padFactor;
			}

			int pixelW = width;
			int pixelH = height;
			if (texture != null) {
				// One tile in pixels is the texture size times the UV fraction, rounded up.
				pixelW = (int) Mathf.Ceil( (float) texture.width * uv.width * scaleFactor);
				pixelH = (int) Mathf.Ceil( (float) texture.height * uv.height * scaleFactor );
			}

			int horzR = 1, vertR = 1;
			if(tileTexture)
			{
				// Counts the repeats; width 100 with 30 pixel tiles gives 4 columns, and the last
				// one is clipped to 10 by the Math.Min below.
				horzR = (int)Math.Ceiling((float)width / (float)pixelW);
				vertR = (int)Math.Ceiling((float)height / (float)pixelH);
			}
			else
			{
				// Without tiling there is one cell, and it maps the whole UV rect onto the full
				// box.
				pixelW = width;
				pixelH = height;
			}
			
			customSpriteWidth = width;
			customSpriteHeight = height;
			
			int cellIdx = 0;

			List<Rect> boxes = new List<Rect>();

			for(int y=0;y<vertR;y++)
			{
				for(int x=0;x<horzR;x++)
				{
					int startX = x*pixelW;
					int startY = y*pixelH;
					
					int endX = Math.Min(width, startX+pixelW);
					int endY = Math.Min(height, startY+pixelH);

					Rect bounds = new Rect(startX, startY, endX-startX, endY-startY);
					boxes.Add(bounds);
				}
			}
			// Cells lying completely inside a hole are removed. Overlapping cells are split at
			// each hole edge they cross: the cell keeps the part on one side and the other part is
			// appended, so the same loop, whose bound grows, tests the appended part later.
			if (holeLocations != null) {
				for(int hl = 0;hl < holeLocations.Length;hl++)
				{
					Rect hole = holeLocations [hl];
					for(int b = 0;b < boxes.Count;b++)
					{
						if(boxes[b].xMin >= hole.xMin &&
						   boxes[b].xMax <= hole.xMax &&
						   boxes[b].yMin >= hole.yMin &&
						   boxes[b].yMax <= hole.yMax)
						{
							boxes.RemoveAt(b);
							// Steps back so the cell that moved into this index is checked too.
							b--;
							continue;
						}
						// Touching edges count as overlapping, but the strict comparisons in the
						// splits below leave such cells unchanged.
						if(!(boxes[b].xMax < hole.xMin || 
						     boxes[b].xMin > hole.xMax ||
						     boxes[b].yMax < hole.yMin ||
						     boxes[b].yMin > hole.yMax
						     ))
						{
							if(boxes[b].xMin < hole.xMin && boxes[b].xMax > hole.xMin)
							{
								// clip box's right edge to the hole's left edge
								float oldRight = boxes[b].xMax;
								boxes[b] = new Rect(boxes[b].xMin, boxes[b].y, hole.xMin-boxes[b].xMin, boxes[b].height);
								// add new piece.
								boxes.Add(new Rect(hole.xMin, boxes[b].y, oldRight-hole.xMin, boxes[b].height));
							}
							if(boxes[b].xMin < hole.xMax && boxes[b].xMax > hole.xMax)
							{
								// clip box's left edge to the hole's right edge
								float oldLeft = boxes[b].xMin;
								boxes[b] = new Rect(hole.xMax, boxes[b].y, boxes[b].xMax-hole.xMax, boxes[b].height);
								// add new piece.
								boxes.Add(new Rect(oldLeft, boxes[b].y, hole.xMax-oldLeft, boxes[b].height));
							}
							if(boxes[b].yMin < hole.yMin && boxes[b].yMax > hole.yMin)
							{
								// clip box's bottom edge to the hole's top edge
								float oldTop = boxes[b].yMax;
								boxes[b] = new Rect(boxes[b].x , boxes[b].yMin, boxes[b].width, hole.yMin-boxes[b].yMin);
								// add new piece.
								boxes.Add(new Rect(boxes[b].x, hole.yMin, boxes[b].width, oldTop-hole.yMin));
							}
							if(boxes[b].yMin < hole.yMax && boxes[b].yMax > hole.yMax)
							{
								// clip box's top edge to the hole's bottom edge
								float oldBottom = boxes[b].yMin;
								boxes[b] = new Rect(boxes[b].x , hole.yMax, boxes[b].width, boxes[b].yMax-hole.yMax);
								// add new piece.
								boxes.Add(new Rect(boxes[b].x, oldBottom, boxes[b].width, hole.yMax-oldBottom));
							}
						}
					}
				}
			}

			// ClearSpriteInfo nulled baseColors, so GetCustomColors allocates it fresh at the new
			// buffer size.
			ChangeBufferSize(boxes.Count);
			this.GetCustomColors();
			Color final = this.GetFinalColor();
			for(int i=0;i<boxes.Count;i++) {
				float fX = boxes[i].x;
				// Box coordinates grow downward, while mesh y grows upward, so y is negated.
				float fY = -boxes[i].y;
				float fEndX = fX + boxes[i].width;
				float fEndY = fY - boxes[i].height;

				// u and v are the fraction of a tile that the cell covers. ou and ov keep only the
				// fractional tile position, so split cells continue the pattern; with 30 pixel
				// tiles, x 45 gives ou 0.5, which is half the UV width.
				float u = ((float)(fEndX - fX) / (float) pixelW);
				float v = ((float)(fEndY - fY) / (float) -pixelH);

				float ou = (float)(fX) / (float) pixelW;
				float ov = (float)(-fY) / (float) pixelH;
				ou -= (float) Math.Floor(ou);
				ov -= (float) Math.Floor(ov);
				ou *= uv.width;
				ov *= uv.height;

				vertices[cellIdx*4]				= new Vector3(fX, fY, 0);
				vertices[1 + cellIdx*4]			= new Vector3(fX, fEndY, 0);
				vertices[2 + cellIdx*4]			= new Vector3(fEndX, fEndY, 0);
				vertices[3 + cellIdx*4]			= new Vector3(fEndX, fY, 0);


				// rcX is the fraction down the box at the cell's top and rcY at its bottom, and
				// each color is start times rc plus end times (1 - rc): endColor at the box top,
				// startColor at the bottom.
				float rcX = (-fY)/ (float) height;
				float rcY = (-fEndY)/ (float) height;
				UVs[cellIdx*4]					= new Vector2(uv.x + ou, uv.y - ov);
				UVs[1 + cellIdx*4]				= new Vector2(uv.x + ou, uv.y - ov - (uv.height * v));
				UVs[2 + cellIdx*4]				= new Vector2(uv.x + ou + (uv.width * u), uv.y - ov - (uv.height * v));
				UVs[3 + cellIdx*4]				= new Vector2(uv.x + ou + (uv.width * u), uv.y - ov);
				//
				var curC1 = new Color(startColor.r*rcX + endColor.r*(1-rcX),
				                 startColor.g*rcX + endColor.g*(1-rcX),
				                 startColor.b*rcX + endColor.b*(1-rcX), 
				                 startColor.a*rcX + endColor.a*(1-rcX));
				var curC2 = new Color(startColor.r*rcY + endColor.r*(1-rcY),
				                 startColor.g*rcY + endColor.g*(1-rcY),
				                 startColor.b*rcY + endColor.b*(1-rcY), 
				                 startColor.a*rcY + endColor.a*(1-rcY));
				baseColors[cellIdx*4] = curC1;
				baseColors[1+cellIdx*4] = curC2;
				baseColors[2+cellIdx*4] = curC2;
				baseColors[3+cellIdx*4] = curC1;
				//
				colors [cellIdx*4] = curC1 * final;
				colors [1 + cellIdx*4] = curC2 * final;
				colors [2 + cellIdx*4] = curC2 * final;
				colors [3 + cellIdx*4] = curC1 * final;



				// Vertices go top-left, bottom-left, bottom-right, top-right; the triangles are
				// (0,3,1) and (3,2,1), the same order as the other sprite quads.
				triIndices[cellIdx*6]			= cellIdx*4;
				triIndices[cellIdx*6+1]			= cellIdx*4+3;
				triIndices[cellIdx*6+2]			= cellIdx*4+1;
				
				triIndices[cellIdx*6+3]			= cellIdx*4+3;
				triIndices[cellIdx*6+4]			= cellIdx*4+2;
				triIndices[cellIdx*6+5]			= cellIdx*4+1;

				cellIdx++;
			}

			if (texture != null) {
				// The texture came as an object rather than an ID, so -1 records that no ID backs
				// it.
				lastFrameTextureID = -1;
				SetTexture(texture);
			}
			
			RefreshMesh();
		}
		
		public void RefreshMesh()
		{
			RefreshMesh(true);
		}
		
		/// <summary>
		/// Any rebuild returns the extra text layers to the pool, so SetText must refresh layer 0
		/// before it appends later layers. Clearing the mesh first lets arrays of a new length be
		/// assigned without old triangles pointing past them.
		/// </summary>
		private void RefreshMesh(bool recalculateSize)
		{
			EnsureMesh();
			ClearAdditionalTextLayers (false);
			mesh.Clear();
			mesh.vertices = vertices;
			mesh.colors = colors;
			mesh.uv = UVs;
			mesh.triangles = triIndices;
			SetRendererEnabled(true);
			
			// Temporary frames pass false so meshBounds keeps the real sprite's extent.
			if (recalculateSize) {
				SetMeshBounds (false);
			}
		}

		/// <summary>
		/// Flattens the 3D bounds to a Rect; vertices spanning x from -10 to 30 and y from -40 to 0
		/// give Rect(-10, -40, 40, 40).
		/// </summary>
		private void SetMeshBounds(bool recalculate) {
			if (mesh == null) {
				return;
			}
			if(recalculate)
				mesh.RecalculateBounds();
			var bounds = mesh.bounds;
			var min = bounds.min;
			var max = bounds.max;
			meshBounds = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
		}
		
		/// <summary>
		/// The renderer stays hidden until the first RefreshMesh, and a one-quad buffer exists so
		/// color and frame code have arrays to write into.
		/// </summary>
		void Awake()
		{
			gameObject.AddComponent<MeshFilter>();
			gameObject.AddComponent<MeshRenderer>();
			
			if(defaultMaterial == null) {
				defaultMaterial = Resources.Load("Materials/SpriteMat", typeof(Material)) as Material;
			}
			
			SetRendererEnabled(false);
			
			ClearCustomSize();

			this.transform.position = Vector3.zero;
			this.transform.rotation = Quaternion.identity;
			ChangeBufferSize(1);
		}


		/// <summary>
		/// Runs its setup only once, when meshFilter is still null: it takes the filter's
		/// per-instance mesh and applies the chosen material, or the default one if none was set.
		/// </summary>
		void EnsureMesh()
		{
			if(meshFilter == null)
			{
				meshFilter = (MeshFilter)GetComponent(typeof(MeshFilter));
				meshRenderer = (MeshRenderer)GetComponent(typeof(MeshRenderer));
				mesh = meshFilter.mesh;

				if(this.material != null) {
					meshRenderer.GetComponent<Renderer>().sharedMaterial = material;
				} else {
					material = defaultMaterial;
					meshRenderer.GetComponent<Renderer>().sharedMaterial = defaultMaterial;
				}
			}
		}
		
		void Update()
		{
		}

		/// <summary>
		/// Stays -1 until the first frame is applied.
		/// </summary>
		private int currentFrame = -1;
		public int CurrentFrame {
			get {
				return currentFrame;
			}
		}

		private Vector2 currentFrameCenter = new Vector2(0, 0);
		public Vector2 CenterPoint {
			get {
				return currentFrameCenter;
			}
		}

		/// <summary>
		/// Compared before switching textures to skip redundant material lookups; -1 means the
		/// current texture is not backed by an ID.
		/// </summary>
		private int lastFrameTextureID = -1;
		public int TextureID {
			get {
				return lastFrameTextureID;
			}
		}
		
		
		private SpriteSequenceDef currentSeq = null;
		private int currentSequenceLength = 0;
		/// <summary>
		/// Reset to -1 by SetSequence so that the next SetFrame always rebuilds.
		/// </summary>
		private int lastFrameSet = -1;
		public void SetFrame(int f)
		{
			if(useNine )
			{
				SetNineSliceFrame(f);
			}
			else
			{
				SetFrameNormal(f);
			}
		}

		/// <summary>
		/// Frame indices past the end wrap around, so frame 7 of 5 becomes 2. Asking for the same
		/// frame again does nothing unless frameDirty is set.
		/// </summary>
		public void SetFrameNormal(int f)
		{
			RemoveTemporaryFrame();
			if (currentSequenceLength == 0) {
				return;
			}
			f = f % currentSequenceLength;
			if (lastFrameSet == f && !frameDirty) {
				return;
			}
			currentFrame = f;
			lastFrameSet = f;
			frameDirty = false;
			
			if (lastFrameTextureID != currentSeq.TextureIDs [f]) {
				SetTexture(GraphicFactory.Instance.GetTextureByID(currentSeq.TextureIDs [f]));
				lastFrameTextureID = currentSeq.TextureIDs [f];
			}
			ChangeBufferSize (1);
			// The rect's y is its top edge and its height runs downward, so vertex 1 gets y minus
			// height.
			Rect rect = currentSeq.Rects[f];
			UVs[0] = new Vector2(rect.x, rect.y);
			UVs[1] = new Vector2(rect.x, rect.y - rect.height);
			UVs[2] = new Vector2(rect.x + rect.width, rect.y - rect.height);
			UVs[3] = new Vector2(rect.x + rect.width, rect.y);

			// A 512 pixel wide texture with a rect width of 0.25 gives a quad 128 wide.
			float absWidth = textureSize.x * rect.width;
			float absHeight = textureSize.y * rect.height;
			
			Vector2 cp = currentSeq.CenterPoints[f];
			currentFrameCenter.x = cp.x;
			currentFrameCenter.y = cp.y;
			
			// Placed so the frame's center point lands on the local origin, with the top-left
			// corner at (-cp.x, cp.y).
			vertices[0] = new Vector3(-cp.x, 		 cp.y);
			vertices[1] = new Vector3(-cp.x, 		 cp.y-absHeight);
			vertices[2] = new Vector3(absWidth-cp.x, 	 cp.y-absHeight);
			vertices[3] = new Vector3(absWidth-cp.x, 	 cp.y);
			
			Color final = this.GetFinalColor ();
			colors [0] = final;
			colors [1] = final;
			colors [2] = final;
			colors [3] = final;
			
			// Overwrites any custom size with the frame's native size.
			customSpriteWidth = absWidth;
			customSpriteHeight = absHeight;
			
			// Rotate this where 1,3 is the topleft, and 1, 2 is the topright
			triIndices[0] = 0;
			triIndices[1] = 3;
			triIndices[2] = 1;
			
			triIndices[3] = 3;
			triIndices[4] = 2;
			triIndices[5] = 1;
			
			
			RefreshMesh();
		}
		
		/// <summary>
		/// Builds a 4 by 4 vertex grid: corners keep their native size, while the middle row and
		/// column stretch so the whole sprite reaches customSpriteWidth by customSpriteHeight,
		/// which must already be set.
		/// </summary>
		public void SetNineSliceFrame(int f)
		{
			RemoveTemporaryFrame();
			if (currentSequenceLength == 0) {
				return;
			}
			f = f % currentSequenceLength;
			if (lastFrameSet == f && !frameDirty) {
				return;
			}
			currentFrame = f;
			lastFrameSet = f;
			frameDirty = false;
			
			if (lastFrameTextureID != currentSeq.TextureIDs [f]) {
				SetTexture(GraphicFactory.Instance.GetTextureByID(currentSeq.TextureIDs [f]));
				lastFrameTextureID = currentSeq.TextureIDs [f];
			}
			

			// These arrays do not follow the quads layout, so the size record is invalidated and
			// the next ChangeBufferSize always reallocates.
			currentBufferSize = -1;
			// 16 vertices, and 9 cells with two triangles each.
			if(vertices.Length != 16 || triIndices.Length != 6 * 9)
			{
				vertices = new Vector3[16];
				UVs = new Vector2[16];
				colors = new Color[16];
				triIndices = new int[6 * 9];
			}
				
			Rect uv = currentSeq.Rects[f];
			Rect nR = nineRect;
			
			float[] cellXs = new float[]{uv.x,
										 uv.x + uv.width*nR.x,
										 uv.x + uv.width*nR.width,
										 uv.x + uv.width };
			
			float[] cellYs = new float[]{uv.y,
										 uv.y - uv.height*nR.y,
										 uv.y - uv.height*nR.height,
										 uv.y - uv.height };
			
			float absImgWidth = textureSize.x * uv.width;
			float absImgHeight = textureSize.y * uv.height;
			
			Vector2 cp = currentSeq.CenterPoints[f];
			currentFrameCenter.x = cp.x;
			currentFrameCenter.y = cp.y;
			
			float[] vcX = new float[4];
			float unscaledLeftWidth = absImgWidth * nR.x;
			float unscaledRightWidth = absImgWidth * (1 - nR.width);
			// A 60 wide image with cuts at 0.25 and 0.75 has 15 pixel side columns; a custom width
			// of 200 leaves 170 for the center, giving columns at -cp.x plus 0, 15, 185 and 200. A
			// custom size smaller than both edges together makes the center negative and the
			// columns cross.
			float scaledCenterWidth = customSpriteWidth - (unscaledLeftWidth + unscaledRightWidth);
			
			vcX[0] = -cp.x;
			vcX[1] = vcX[0] + unscaledLeftWidth;
			vcX[2] = vcX[1] + scaledCenterWidth;
			vcX[3] = vcX[0] + customSpriteWidth;
			
			float[] vcY = new float[4];
			
			float unscaledTopHeight = absImgHeight*nR.y;
			float unscaledBottomHeight = absImgHeight*(1-nR.height);
			float scaledCenterHeight = customSpriteHeight - (unscaledTopHeight + unscaledBottomHeight);
			
			vcY[0] = cp.y;
			vcY[1] = vcY[0] - unscaledTopHeight;
			vcY[2] = vcY[1] - scaledCenterHeight;
			vcY[3] = vcY[0] - customSpriteHeight;
			// 4 rows X 4 columns of verticies
			
			Color final = this.GetFinalColor ();
			int idx = 0;
			int currentTri = 0;
			// Vertices are row-major with index col + row*4; each cell that is not in the last row
			// or column emits its two triangles.
			for(int row = 0; row < 4; row++)
			{
				for(int col=0; col < 4; col++)
				{
					UVs[idx] = new Vector2(cellXs[col], cellYs[row]);
					vertices[idx] = new Vector3(vcX[col], vcY[row]);
					colors[idx] = final;
					
					idx++;
					if(row < 3 && col < 3)
					{
						triIndices[currentTri] = (col+(row)*4);
						currentTri++;
						triIndices[currentTri] = (col+(row)*4+1);
						currentTri++;
						triIndices[currentTri] = (col+(row+1)*4);
						currentTri++;
						triIndices[currentTri] = (col+(row)*4+1);
						currentTri++;
						triIndices[currentTri] = (col+(row+1)*4+1);
						currentTri++;
						triIndices[currentTri] = (col+(row+1)*4);
						currentTri++;
					}
				}
			}
			RefreshMesh();
		}
		
		/// <summary>
		/// Clamps seq into range, and the empty-list check returns before the clamped value of -1
		/// is used. baseColors is dropped and lastFrameSet reset so the new sequence always
		/// rebuilds.
		/// </summary>
		public void SetSequence(int seq, int frame = 0)
		{
			seq = Math.Max(0, seq);
			seq = Math.Min(sequences.Count - 1, seq);
			if (sequences.Count == 0) {
				return;
			}
			baseColors = null;
			currentSeq = sequences[seq];
			currentSequenceLength = currentSeq.Length;
			lastFrameSet = -1;
			SetFrame(frame);
		}

		public bool HasTempFrame {
			get {
				return tempFrameHandler != null && tempFrameHandler.Active;
			}
		}
		public void RemoveTemporaryFrame() {
			if (tempFrameHandler != null && tempFrameHandler.Active) {
				tempFrameHandler.ClearTemporaryFrame ();
			}
		}
		/// <summary>
		/// A static pool shared by all sprites; a mesh is borrowed for each active temporary frame
		/// and returned when it clears.
		/// </summary>
		private static ObjectPool<Mesh> temporaryFrameMeshes = new ObjectPool<Mesh>();

		/// <summary>
		/// Saves the owner's mesh, material and textureSize, draws one quad on a pooled mesh with a
		/// temporary material, and restores all of these on clear.
		/// </summary>
		class TemporaryFrameHandler {
			public TemporaryFrameHandler(SimpleSprite owner) {
				this.owner = owner;
			}
			Mesh oldMesh;
			Material oldMaterial;
			Vector2 oldTextureSize;
			Action<Texture> returnTemporaryTextureCallback;
			SimpleSprite owner;
			Material tempMaterial;
			string tempMaterialKey;

			public bool Active {
				get;
				private set;
			}
			public void SetTemporaryFrame(Rect unityScreenBounds, Matrix4x4 transform, Texture texture, Rect unityUV, Action<Texture> returnTemporaryTextureCallback = null){
				// Replacing an active frame restores the owner first without raising events, and
				// the true event fires only on first activation.
				bool wasActive = this.Active;
				this.ClearTemporaryFrame (false);

				this.Active = true;
				this.returnTemporaryTextureCallback = returnTemporaryTextureCallback;


				owner.frameDirty = false;
				oldTextureSize = owner.textureSize;
				owner.textureSize.x = texture.width;
				owner.textureSize.y = texture.height;

				owner.EnsureMesh ();
				oldMaterial = owner.material;

				oldMesh = owner.mesh;
				// Assigning the pooled mesh to sharedMesh keeps the saved mesh untouched while the
				// temporary quad is drawn.
				owner.mesh = temporaryFrameMeshes.GetNextObject ();
				owner.meshFilter.sharedMesh = owner.mesh;

				tempMaterial = MaterialCache.GetCachedTempMaterial(owner.materialType, out tempMaterialKey, texture, owner.parameters);
				
				owner.material = tempMaterial;
				owner.meshRenderer.GetComponent<Renderer>().sharedMaterial = tempMaterial;
				
				// The owner's arrays may be reused and overwritten here; clearing reloads them
				// from the saved mesh.
				owner.ChangeBufferSize (1);

				Rect rect = unityUV;
				// These UVs use the rect's min and max directly, unlike sprite frames, whose rect
				// y is a top edge.
				owner.UVs[0] = new Vector2(rect.xMin, rect.yMin);
				owner.UVs[1] = new Vector2(rect.xMin, rect.yMax);
				owner.UVs[2] = new Vector2(rect.xMax, rect.yMax);
				owner.UVs[3] = new Vector2(rect.xMax, rect.yMin);
				
				owner.vertices[0] = transform.MultiplyPoint3x4(new Vector3(unityScreenBounds.xMin, unityScreenBounds.yMin));
				owner.vertices[1] = transform.MultiplyPoint3x4(new Vector3(unityScreenBounds.xMin, unityScreenBounds.yMax));
				owner.vertices[2] = transform.MultiplyPoint3x4(new Vector3(unityScreenBounds.xMax, unityScreenBounds.yMax));
				owner.vertices[3] = transform.MultiplyPoint3x4(new Vector3(unityScreenBounds.xMax, unityScreenBounds.yMin));

				// The transform may move points in depth, so z is forced back to 0.
				owner.vertices[0].z = 0;
				owner.vertices[1].z = 0;
				owner.vertices[2].z = 0;
				owner.vertices[3].z = 0;

				Color final = owner.GetFinalColor ();
				owner.colors[0] = final;
				owner.colors[1] = final;
				owner.colors[2] = final;
				owner.colors[3] = final;
				
				// Vertex 1 lies above vertex 0 here instead of below it, so the triangle index
				// order differs from the other quads.
				owner.triIndices[0] = 0;
				owner.triIndices[1] = 1;
				owner.triIndices[2] = 3;
				
				owner.triIndices[3] = 3;
				owner.triIndices[4] = 1;
				owner.triIndices[5] = 2;
				
				owner.RefreshMesh(false);

				if (!wasActive && owner.OnTemporaryFrameChanged != null) {
					owner.OnTemporaryFrameChanged.Invoke(true);
				}
			}

			public void ClearTemporaryFrame() {
				ClearTemporaryFrame (true);
			}
			/// <summary>
			/// Returns the temporary material, takes the texture off the renderer's material before
			/// handing it back through the callback, returns the pooled mesh, and restores the
			/// owner's saved state.
			/// </summary>
			void ClearTemporaryFrame(bool fireEvents) {
				if (!this.Active || owner.meshFilter == null) {
					return;
				}
				
				if (tempMaterial != null) {
					MaterialCache.ReturnTempMaterial(tempMaterialKey, tempMaterial);
					tempMaterial = null;
				}
				Texture oldTexture = owner.meshRenderer.GetComponent<Renderer>().sharedMaterial.mainTexture;
				owner.meshRenderer.GetComponent<Renderer>().sharedMaterial.mainTexture = null;

				// The callback is cleared before it is invoked, so it runs at most once per frame.
				var onReturnCallback = returnTemporaryTextureCallback;
				returnTemporaryTextureCallback = null;

				if (onReturnCallback != null && oldTexture != null) {
					onReturnCallback.Invoke (oldTexture);
				}


				temporaryFrameMeshes.ReturnObject (owner.meshFilter.sharedMesh);
				owner.meshFilter.sharedMesh = oldMesh;
				owner.mesh = oldMesh;
				oldMesh = null;

				// Rebuilds the owner's arrays from the restored mesh, because the temporary quad
				// overwrote them.
				owner.vertices = owner.mesh.vertices;
				owner.colors = owner.mesh.colors;
				owner.UVs = owner.mesh.uv;
				owner.triIndices = owner.mesh.triangles;

				owner.material = oldMaterial;
				owner.textureSize = oldTextureSize;
				owner.meshRenderer.GetComponent<Renderer>().sharedMaterial = oldMaterial;

				// Brings the size record back in line with the restored arrays, so
				// ChangeBufferSize compares against their real size.
				owner.currentBufferSize = owner.vertices.Length / 4;

				this.Active = false;
				if (fireEvents && owner.OnTemporaryFrameChanged != null) {
					owner.OnTemporaryFrameChanged.Invoke(false);
				}
			}
		}

		private TemporaryFrameHandler tempFrameHandler = null;

		public Action<bool /* active */> OnTemporaryFrameChanged = null;

		/// <summary>
		/// The handler is created on first use and kept for later temporary frames.
		/// </summary>
		public void SetTemporaryFrame(Rect unityScreenBounds, Matrix4x4 transform, Texture texture, Rect unityUV, Action<Texture> returnTemporaryTextureCallback = null) {
			if (tempFrameHandler == null) {
				tempFrameHandler = new TemporaryFrameHandler (this);
			}
			tempFrameHandler.SetTemporaryFrame (unityScreenBounds, transform, texture, unityUV, returnTemporaryTextureCallback);
		}
		
		/// <summary>
		/// Places one quad at pixelSize with y negated and maps uv onto it; the custom size comes
		/// from the texture and uv, not from pixelSize.
		/// </summary>
		public void SetSimpleBox(Rect pixelSize,
		                         int textureID, 
		                         Rect uv)
		{
			ClearSpriteInfo();
			frameDirty = false;
			if (lastFrameTextureID != textureID) {
				SetTexture(GraphicFactory.Instance.GetTextureByID(textureID));
				lastFrameTextureID = textureID;
			}


			ChangeBufferSize (1);

			UVs[0] = new Vector2(uv.x, uv.y);
			UVs[1] = new Vector2(uv.x, uv.y - uv.height);
			UVs[2] = new Vector2(uv.x + uv.width, uv.y - uv.height);
			UVs[3] = new Vector2(uv.x + uv.width, uv.y);
			
			float absWidth = textureSize.x * uv.width;
			float absHeight = textureSize.y * uv.height;
			
			currentFrameCenter.x = -pixelSize.x;
			currentFrameCenter.y = -pixelSize.y;
			
			vertices[0] = new Vector3(pixelSize.xMin,  -pixelSize.yMin);
			vertices[1] = new Vector3(pixelSize.xMin,  -pixelSize.yMax);
			vertices[2] = new Vector3(pixelSize.xMax, 	 -pixelSize.yMax);
			vertices[3] = new Vector3(pixelSize.xMax, 	 -pixelSize.yMin);
			
			Color final = this.GetFinalColor ();
			colors[0] = final;
			colors[1] = final;
			colors[2] = final;
			colors[3] = final;
			
			customSpriteWidth = absWidth;
			customSpriteHeight = absHeight;
			
			// Rotate this where 1,3 is the topleft, and 1, 2 is the topright
			triIndices[0] = 0;
			triIndices[1] = 3;
			triIndices[2] = 1;
			
			triIndices[3] = 3;
			triIndices[4] = 2;
			triIndices[5] = 1;
			
			
			RefreshMesh();
		}

		private int currentBufferSize = 0;
		/// <summary>
		/// Reallocates only when the quad count changes; otherwise old contents remain for the
		/// caller to overwrite. New arrays hold default values, and only the first quad's colors
		/// are set here.
		/// </summary>
		protected void ChangeBufferSize(int numQuads) {

			if (currentBufferSize == numQuads) {
				return;
			}

			vertices = new Vector3[numQuads * 4];
			UVs = new Vector2[numQuads * 4];
			colors = new Color[numQuads * 4];
			triIndices = new int[numQuads * 6];

			Color final = GetFinalColor ();
			if(numQuads > 0) {
				colors [0] = final;
				colors [1] = final;
				colors [2] = final;
				colors [3] = final;
			}

			currentBufferSize = numQuads;
		}

		/// <summary>
		/// Returns the live arrays for the caller to fill. The colors handed out are baseColors;
		/// the rendered colors come from them through UpdateVertexColors, and triangles take
		/// numTris*3 indices.
		/// </summary>
		public void SizeForCustomMesh(int numVerts, int numTris, 
		                              out Vector3[] outVertices, out Vector2[] outUVs, out Color[] outColors, out int[] outTriIndices)
		{
			this.ClearSpriteInfo();
			// Custom layouts are not quad-based, so the size record is invalidated.
			currentBufferSize = -1;
			if (vertices.Length != numVerts) {
				vertices = new Vector3 [numVerts];
				UVs = new Vector2 [numVerts];
				colors = new Color [numVerts];
			}
			if (baseColors == null || baseColors.Length != numVerts) {
				baseColors = new Color [numVerts];
			}
			if (triIndices.Length != numTris*3) {
				triIndices = new int [numTris * 3];
			}
			outVertices = vertices;
			outUVs = UVs;
			outColors = baseColors;
			outTriIndices = triIndices;
		}
		
		public bool HasRect()
		{
			if(vertices == null || vertices.Length == 0)
				return false;
			return true;
		}


		/// <summary>
		/// The start is the first glyph whose string index is at least beginIndex, and the end is
		/// the first at or past endIndex, as an exclusive bound. With glyph string indices
		/// [0,1,3,4], range 1 to 3 gives (1,2). Missing bounds default to 0 and Count, and a
		/// reversed result becomes the whole range.
		/// </summary>
		public RefPair<int, int> GetSpriteRangeFromTextRange(int beginIndex, int endIndex) {
			if (bitmapFont == null) {
				return null;
			}
			int? startingSpriteIndex = null;
			int? endingSpriteIndex = null;
			for (int i = 0; i < bitmapFont.Sprites.Count && (startingSpriteIndex == null || endingSpriteIndex == null); i++) {
				if (startingSpriteIndex == null && bitmapFont.Sprites [i].stringIndex >= beginIndex) {
					startingSpriteIndex = i;
				}
				if (endingSpriteIndex == null && bitmapFont.Sprites [i].stringIndex >= endIndex) {
					endingSpriteIndex = i;
				}
			}
			if (startingSpriteIndex == null) {
				startingSpriteIndex = 0;
			}
			if (endingSpriteIndex == null) {
				endingSpriteIndex = bitmapFont.Sprites.Count;
			}
			if (startingSpriteIndex > endingSpriteIndex) {
				return new RefPair<int, int> (0, bitmapFont.Sprites.Count);
			}
			return new RefPair<int, int> (startingSpriteIndex.Value, endingSpriteIndex.Value);
		}

		public int NumTextLines {
			get {
				return bitmapFont == null ? 0 : bitmapFont.NumLines;
			}
		}
		List<Drawable> additionalTextLayers = null;
		/// <summary>
		/// A static pool, so layer drawables are shared between sprites and reused across SetText
		/// calls.
		/// </summary>
		static ObjectPool<Drawable> additionalTextLayerPool = new ObjectPool<Drawable>();
		public List<Drawable> AdditionalTextLayers { 
			get {
				return additionalTextLayers;
			}
		}
		/// <summary>
		/// Detaches each layer and returns it to the pool. createIfNull allocates the list only
		/// when there was none.
		/// </summary>
		public void ClearAdditionalTextLayers(bool createIfNull = false){
			if (additionalTextLayers != null) {
				for (int a = 0; a < additionalTextLayers.Count; a++) {
					additionalTextLayers [a].RemoveFromParent ();
					additionalTextLayerPool.ReturnObject (additionalTextLayers [a]);
				}
				additionalTextLayers.Clear ();
			} else if (createIfNull) {
				additionalTextLayers = new List<Drawable>();
			}
		}

		static StringBuilder textKeyBuilder = new StringBuilder();
		/// <summary>
		/// Reuses one static builder. The key joins the first 20 characters, a hash of the full
		/// text, the length and the layout settings with underscores, so "Hello" gives "Hello",
		/// then its hash, then _5_ followed by font, align, spacing, width and height.
		/// </summary>
		public static string GetTextKey(string text, string font, string align, float lineSpacing, float textAreaWidth, float textAreaHeight) {


			textKeyBuilder.Length = 0;

   			textKeyBuilder.Append (text.Substring(0, Math.Min(text.Length, 20)));
   			textKeyBuilder.Append (MurMurHash3.Hash(text));
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (text.Length);
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (font);
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (align);
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (lineSpacing);
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (textAreaWidth);
   			textKeyBuilder.Append ("_");
   			textKeyBuilder.Append (textAreaHeight);
   			return textKeyBuilder.ToString();
		}

		Vector2 textDimensions = new Vector2 ();
		public Vector2 TextDimensions { 
			get {
				return textDimensions;
			}
		}
		
		public bool IsText {
			get{
				return isText;
			}
		}


		// textAreaWidth (width of the text area before text is wrapped)
		// width of the region to place align the text on
		string fontName = null;
		BitmapFont bitmapFont = null;
		string lastTextKey = null;
		bool isText = false;
		public void SetText(string text, string font ="Verdana12", string align = "left", float lineSpacing = 1f)
		{
			string key = GetTextKey (text, font, align, lineSpacing, this.TextAreaWidth, this.TextAreaHeight);

			const bool keyCheck = true;

			if (keyCheck) {
				// Returns early only when this sprite still shows text, because other builders
				// clear isText.
				if (lastTextKey == key && isText) {
					return;
				}
				lastTextKey = key;
			}

			// The font object is fetched again only when the font name changes.
			if (bitmapFont == null || fontName != font) {
				fontName = font;
				bitmapFont = GraphicFactory.Instance.GetFont(font);
			}

			ClearSpriteInfo ();
			ClearAdditionalTextLayers (true);

			isText = true;
			bitmapFont.ComputeSprites(text, _textAreaWidth, _textAreaHeight, align, lineSpacing);
			var sprites = bitmapFont.Sprites;
			var layers = bitmapFont.GetFontLayers();

			textDimensions.x = 0;
			textDimensions.y = 0;
			float minX = float.MaxValue;


			// Layers are counted first so each layer's buffer is allocated once at its final size.
			int[] numSpritesPerLayer = new int[layers.Length];
			for(int i=0;i<sprites.Count;i++){
				numSpritesPerLayer[sprites[i].Layer]++;
			}

			if (layers.Length > 0) {
				SimpleSprite firstSprite = this;

				for (int layer = 0; layer < layers.Length; layer++) {
					SimpleSprite aSprite = firstSprite;
					// Layer 0 draws into this sprite; every other layer gets a pooled drawable
					// that is added to additionalTextLayers.
					if (layer > 0) {
						Drawable newDrawable = additionalTextLayerPool.GetNextObject();
						additionalTextLayers.Add(newDrawable);
						aSprite = newDrawable.GetSprite();
					}

					Color final = aSprite.GetFinalColor();
					// The ID is stored before SetTexture so this sprite records the layer's
					// texture ID.
					aSprite.lastFrameTextureID = layers[layer].First;
					aSprite.SetTexture(layers[layer].Second);
					aSprite.ChangeBufferSize(numSpritesPerLayer[layer]);
					int spriteIdx = 0;
					for (int i = 0; i < sprites.Count; i++) {
						BitmapFont.Sprite cSprite = sprites[i];
						if (cSprite.Layer != layer) {
							continue;
						}

						aSprite.triIndices[spriteIdx * 6] = spriteIdx * 4;
						aSprite.triIndices[spriteIdx * 6 + 1] = spriteIdx * 4 + 3;
						aSprite.triIndices[spriteIdx * 6 + 2] = spriteIdx * 4 + 1;

						aSprite.triIndices[spriteIdx * 6 + 3] = spriteIdx * 4 + 3;
						aSprite.triIndices[spriteIdx * 6 + 4] = spriteIdx * 4 + 2;
						aSprite.triIndices[spriteIdx * 6 + 5] = spriteIdx * 4 + 1;

						aSprite.UVs[spriteIdx * 4] = new Vector2(cSprite.texCoords.x, cSprite.texCoords.y);
						aSprite.UVs[spriteIdx * 4 + 1] = new Vector2(cSprite.texCoords.x, cSprite.texCoords.y - cSprite.texCoords.height);
						aSprite.UVs[spriteIdx * 4 + 2] = new Vector2(cSprite.texCoords.x + cSprite.texCoords.width, cSprite.texCoords.y - cSprite.texCoords.height);
						aSprite.UVs[spriteIdx * 4 + 3] = new Vector2(cSprite.texCoords.x + cSprite.texCoords.width, cSprite.texCoords.y);

						aSprite.colors[spriteIdx * 4] = final;
						aSprite.colors[spriteIdx * 4 + 1] = final;
						aSprite.colors[spriteIdx * 4 + 2] = final;
						aSprite.colors[spriteIdx * 4 + 3] = final;

						float vx = cSprite.x;
						float vy = cSprite.y;

						if (vx < minX) {
							minX = vx;
						}

						// The glyph size in pixel units is the layer texture size times its UV
						// size.
						float cw = aSprite.textureSize.x * cSprite.texCoords.width;
						float ch = aSprite.textureSize.y * cSprite.texCoords.height;

						// Tracks the furthest right edge and the deepest bottom edge; glyph y is
						// negative going down, so -y + height is the bottom depth.
						if(cSprite.x + cw > TextDimensions.x) {
							textDimensions.x = cSprite.x + cw;
						}
						if(-cSprite.y + ch > TextDimensions.y) {
							textDimensions.y = -cSprite.y + ch;
						}

						aSprite.vertices[spriteIdx * 4] = new Vector3(vx, vy);
						aSprite.vertices[spriteIdx * 4 + 1] = new Vector3(vx, vy - ch);
						aSprite.vertices[spriteIdx * 4 + 2] = new Vector3(vx + cw, vy - ch);
						aSprite.vertices[spriteIdx * 4 + 3] = new Vector3(vx + cw, vy);
						spriteIdx++;
					}
					aSprite.RefreshMesh();
				}


				// The height is at least the line count times line height times spacing, even for
				// short glyphs.
				textDimensions.y = Math.Max(TextDimensions.y, bitmapFont.NumLines * bitmapFont.LineHeight * lineSpacing);
			} else {
				// With no font layers nothing is built and the sprite is hidden.
				this.SetRendererEnabled (false);
			}

			// Width is measured from the leftmost glyph, and is zero when there are no glyphs.
			textDimensions.x = minX == float.MaxValue ? 0 : textDimensions.x - minX;
		}
		
		/// <summary>
		/// Bounding rect of all vertices, seeded from the first one; an empty array gives a zero
		/// rect.
		/// </summary>
		private Rect CalculateVerticesRect()
		{
			Rect r = new Rect ();
			for (int i = 0; i < vertices.Length; i++) {
				if (i == 0) {
					r.xMin = vertices [i].x;
					r.xMax = vertices [i].x;
					r.yMin = vertices [i].y;
					r.yMax = vertices [i].y;
				} else {
					r.xMin = Math.Min (r.xMin, vertices [i].x);
					r.xMax = Math.Max (r.xMax, vertices [i].x);
					r.yMin = Math.Min (r.yMin, vertices [i].y);
					r.yMax = Math.Max (r.yMax, vertices [i].y);
				}
			}

			return r;
		}
		
		/// <summary>
		/// Divides by textureSize, so (64, 32) on a 256 by 128 texture gives (0.25, 0.25).
		/// </summary>
		public Vector2 PixelSpaceToUVSpace(Vector2 xy) {
			return new Vector2 (xy.x / textureSize.x, xy.y / textureSize.y);
		}
		public Vector2 PixelSpaceToUVSpace(int x, int y) {
			return PixelSpaceToUVSpace (new Vector2 (x, y));
		}
		
		// Top Left at 0, 0, increasing to the right and down
		public Vector2 PixelCoordToUVCoord(Vector2 xy) {
			Vector2 o = PixelSpaceToUVSpace (xy);
			// Flips y so that (64, 32) on 256 by 128 gives (0.25, 0.75).
			o.y = 1 - o.y;
			return o;
		}
		public Vector2 PixelCoordToUVCoord(int x, int y) {
			return PixelCoordToUVCoord (new Vector2 (x, y));
		}

		/// <summary>
		/// Fills frames row by row: x steps right by cellSize.x and y steps down from start, and
		/// filling stops at totalCells. With 4 columns and 6 cells, the second row holds 2; rects
		/// past rows*cols keep default values, apart from the first.
		/// </summary>
		public Rect[] BuildUVAnim(Vector2 start, Vector2 cellSize, int cols, int rows, int totalCells)
		{
			int curCell = 0;
			Rect[] s = new Rect[totalCells];
			s[0] = new Rect(start.x, start.y, cellSize.x, cellSize.y); //left, up, right, down coordinates for the uv of each frame
			for (int y = 0; y < rows; y++) 
			{
				for(int x = 0; x < cols && curCell < totalCells; x++, curCell++) 
				{
					s[curCell].x = start.x + cellSize.x*x;
					s[curCell].y = start.y - cellSize.y*y;
					s[curCell].width = cellSize.x;
					s[curCell].height = cellSize.y;
				}
			}
			return s;
		}
	}
}
