/*
 * Builds filled shapes with a border and a glow. A subclass supplies the fill mesh and loops of
 * vertex indices. Create offsets those loops outward with Clipper to build the border and glow
 * meshes. The container holds several shapes and assigns draw order by layer kind across all of
 * them, not shape by shape, so the border or glow of one shape is not drawn over another shape's
 * fill.
 */
using System;
using System.Collections.Generic;
using ClipperLib;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Linq;

namespace CrusadersGame.GameUtils {
	public class OutlinedShapedContainerDrawable : Drawable {
		private List<OutlinedShapeDrawable> components = new List<OutlinedShapeDrawable>();

		public OutlinedShapedContainerDrawable() {
		
		}

		/// <summary>
		/// Adding the same component twice is ignored. NoOverwrite is set on the glow sprite only
		/// while the component is in a container and is cleared on removal.
		/// </summary>
		public void AddComponent(OutlinedShapeDrawable component) {
			if(!components.Contains(component)) {
				components.Add(component);
				addChild(component);
				component.GlowLayer.GetSprite().NoOverwrite = true;
			}
		}

		public void RemoveComponent(OutlinedShapeDrawable component) {
			if(components.Contains(component)) {
				components.Remove(component);
				removeChild(component);
				component.GlowLayer.GetSprite().NoOverwrite = false;
			}
		}
		
		/// <summary>
		/// The method removes the first item repeatedly, because RemoveComponent changes the list
		/// and a foreach over it would throw.
		/// </summary>
		public void RemoveAllComponents() {
			while(components.Count > 0) {
				RemoveComponent(components[0]);
			}
		}
		
		/// <summary>
		/// Each pass orders one layer kind for every component. After each pass, currentGlobalOrder
		/// is reduced by the sum of the ranges that pass's layers reserved.
		/// </summary>
		protected override void LoopChildrenForGlobalOrderAssignment() {
			int range = 0;
			
			//render order is Colors, Outlines, Glows.  Which means we reverse the order
			//this is because later layers will draw on top of earlier ones.  So the rendering
			//order appears to be Glows, Outlines, Colors in terms of the distance from the camera
			
			foreach(OutlinedShapeDrawable component in components) {
				UpdateChildZAssignment(component.GlowLayer);
				range += component.GlowLayer.GlobalOrderRangeReserved;
			}
			currentGlobalOrder -= range;
			range = 0;
			foreach(OutlinedShapeDrawable component in components) {
				UpdateChildZAssignment(component.BorderLayer);
				range += component.BorderLayer.GlobalOrderRangeReserved;
			}
			currentGlobalOrder -= range;
			range = 0;
			foreach(OutlinedShapeDrawable component in components) {
				UpdateChildZAssignment(component.ColorLayer);
				range += component.ColorLayer.GlobalOrderRangeReserved;
			}
			currentGlobalOrder -= range;
		}
	}

	public abstract class OutlinedShapeDrawable : Drawable {
		
		private Drawable colorLayer = new Drawable();
		private Drawable borderLayer = new Drawable();
		private Drawable glowLayer = new Drawable();

		/// <summary>
		/// Children are added as glow, border, color, and the glow layer is left out on consoles.
		/// ClipperOffset takes a miter limit of 2 and an arc tolerance of 0.25.
		/// </summary>
		public OutlinedShapeDrawable(string name) {
			SetGameObjectName(name);
			colorLayer.SetGameObjectName("Color");
			borderLayer.SetGameObjectName("Border");
			glowLayer.SetGameObjectName("Glow");
			offset = new ClipperOffset(2, 0.25);
			if(!GameSettings.IsConsole) {
				addChild(glowLayer);
			}
			addChild(borderLayer);
			addChild(colorLayer);			
		}

		public Drawable ColorLayer {
			get {
				return colorLayer;
			}
		}

		public Drawable BorderLayer {
			get {
				return borderLayer;
			}
		}

		public Drawable GlowLayer {
			get {
				return glowLayer;
			}
		}

		private ClipperOffset offset;
		//Clippe has integer-based math, so we increase precision by scaling up
		//and decreasing at the last step
		private static readonly int CLIP_OFFSET_SCALE = 50;
		private bool hasMesh;
		public bool HasMesh {
			get {
				return hasMesh;
			}
		}

		/// <summary>
		/// The color mesh must be built first, because DoOutline reads its vertices. Border and
		/// glow offsets are 4 and 10 shape units.
		/// </summary>
		public void Create() {		
			CreateMesh(colorLayer);

			DoOutline(borderLayer, 4, Color.white);
			DoOutline(glowLayer, 10, new Color(1,1,1,0.3f));
			
			hasMesh = true;
		}

		protected abstract void CreateMesh(Drawable into);
		protected abstract List<List<int>> GetOutlineIndices();

		/// <summary>
		/// For each loop, the method maps indices to color-mesh vertices, scales them to integers
		/// and offsets them with round joins. It keeps the result polygon with the most points,
		/// cleans it and triangulates it. Loops that produce no polygon are skipped.
		/// </summary>
		private void DoOutline(Drawable into, double delta, Color color) {
			var outlines = GetOutlineIndices();
			int vertsSoFar = 0;
			var allVerts = new List<Vector2>();
			var allTriangles = new List<int>();
			foreach(var outline in outlines) {
				offset.Clear();
				var path = outline.Select((index) => {
					return ToClip(colorLayer.GetSprite().GetMesh().vertices[index]);
				}).ToList();
				offset.AddPath(path, JoinType.jtRound, EndType.etClosedPolygon);
				var out1 = new List<List<IntPoint>>();
				offset.Execute(ref out1, ToClip(delta));
				if(out1.Count > 0) {
					out1.Sort((a, b) => {
						return b.Count - a.Count;
					});
					var resultVerts = Clipper.CleanPolygon(out1[0], 2).Select(FromClip).ToArray();
					allVerts.AddRange(resultVerts);
					var triangulator = new Triangulator(resultVerts);
					var resultTriangles = triangulator.Triangulate(); 
					// Triangle indices are shifted into the combined vertex list. If the first
					// polygon has 8 vertices, the second polygon's vertex 0 becomes index 8.
					allTriangles.AddRange(resultTriangles.Select((index) => {
						return index + vertsSoFar;
					}));
					vertsSoFar += resultVerts.Length;
				}
			}
			// The colour's alpha goes to Alpha rather than Tint, so the glow's 0.3 becomes the
			// layer alpha over an opaque white tint.
			into.Tint = new Color(color.r, color.g, color.b, 1);
			into.Alpha = color.a;
			into.StartCustomMesh(allVerts.Count, allTriangles.Count/3);
			for(int i = 0; i < allVerts.Count; i++) {
				into.Vertex(allVerts[i].x, allVerts[i].y);
			}
			for(int i = 0; i < allTriangles.Count; i += 3) {
				into.Triangle(allTriangles[i], allTriangles[i+1], allTriangles[i+2]);
			}
			into.DoneCustomMesh();
		}

		private IntPoint ToClip(Vector3 vert) {
			return new IntPoint(ToClip(vert.x), ToClip(vert.y));
		}

		private Vector2 FromClip(IntPoint vert) {
			return new Vector2((float)FromClip(vert.X), (float)FromClip(vert.Y));
		}

		/// <summary>
		/// With a scale of 50, 1.234 becomes round(61.7)=62 and comes back as 1.24, so coordinates
		/// keep a precision of 0.02.
		/// </summary>
		private long ToClip(double v) {
			return (long) Math.Round(v * CLIP_OFFSET_SCALE);
		}

		private double FromClip(long v) {
			return ((double)v) / CLIP_OFFSET_SCALE;
		}
	}
}
