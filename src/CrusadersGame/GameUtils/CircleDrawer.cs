/*
 * Builds ring-shaped meshes into a Drawable and returns vertex index lists that trace the two
 * halves of such a ring. Vertex 2i lies on the outer edge at section i, and 2i+1 is the inner
 * vertex beside it; GetOutlineIndices relies on that layout.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine;
using CrusadersGame;

namespace CrusadersGame.GameUtils
{
	public static class CircleDrawer
	{
		public static void DrawCircle(Drawable into, float outerRadius, float thickness, int sections) {
			DrawCircle(into, outerRadius, outerRadius, thickness, sections);
		}
		
		/**
		 * Draw a nice circle into a drawable. The radiuses refer outer circle, thickness goes towards center.
		 * starting point for secions is negative Y - axis (up). Sections are drawn Counter-clockwise.
		 * 
		 */
		public static void DrawCircle(Drawable into, float xRadius, float yRadius, float thickness, int sections) {
			into.StartCustomMesh(sections*2, sections*2);
			
			float angle = 2*Mathf.PI / sections;
			float y2x = yRadius/xRadius;
			
			for (int i=0; i < sections; i++) {
				float sin = (float) System.Math.Sin(i*angle);
				float cos = (float) System.Math.Cos(i*angle);
				
				float x = sin * xRadius;
				float y = cos * yRadius;
				
				// The inward offset follows the ellipse normal, which is proportional to
				// (sin/xRadius, cos/yRadius) and is scaled here by yRadius. Normalizing it keeps
				// the thickness even all round.
				float nX = sin * y2x;
				float nY = cos;
				float norm = (float)System.Math.Sqrt(nX*nX+nY*nY);
				
				nX = nX/norm;
				nY = nY/norm;
				
				into.Vertex(x, y);
				into.Vertex(x-nX*thickness, y-nY*thickness);
			}
			
			for (int i=0;i<sections;i++) {
				// Wrapping j back to 0 lets the last quad close the ring; each quad is made of two
				// triangles.
				int j = (i+1) % sections;
				
				into.Triangle(i*2, j*2, j*2+1);
				into.Triangle(i*2, i*2+1, j*2+1);
			}
			
			
			into.DoneCustomMesh();
		}
		
		public static System.Collections.Generic.List<System.Collections.Generic.List<int>> GetOutlineIndices(int sections) {
			System.Collections.Generic.List<int> first = new System.Collections.Generic.List<int>();
			System.Collections.Generic.List<int> second = new System.Collections.Generic.List<int>();
			
			// Math.Round rounds halves to even, so 4, 5 and 3 sections all give a mid of 2. With 4
			// sections the outlines are 0,2,4,5,3,1 and 4,6,0,1,7,5, which share the edges at
			// section 0 and section mid.
			int mid = (int)System.Math.Round(sections/2d);
			
			for (int i=0;i<=mid;i++) {
				int j = i % sections;
				first.Add(j*2);
			}
			
			for (int j=mid;j>=0;j--) {
				int i = j % sections;
				first.Add(i*2+1);
			}
			
			for (int i=mid;i<=sections;i++) {
				int j = i % sections;
				second.Add(j*2);
			}
			
			for (int j=sections;j>=mid;j--) {
				int i = j % sections;
				second.Add(i*2+1);
			}
			
			return new System.Collections.Generic.List<System.Collections.Generic.List<int>>() { first, second };
		}
		
	}
}
