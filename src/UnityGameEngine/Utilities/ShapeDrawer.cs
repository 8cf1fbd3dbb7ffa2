/*
 * Builds ring and ring-segment meshes into a Drawable through its custom-mesh calls:
 * StartCustomMesh sizes the mesh, Vertex adds points in order, Triangle joins them by index, and
 * DoneCustomMesh finishes it. Vertices come in pairs, an outer point on the ellipse with radii
 * xRadius and yRadius at even index 2i and an inner point pulled in by thickness at 2i+1. Each
 * neighbouring pair of pairs is filled with two triangles.
 */
using System;
using UnityEngine;

using UnityGameEngine.Display;


namespace UnityGameEngine.Utilities {
	public static class ShapeDrawer{
		
		public static void DrawCircle(Drawable into, float outerRadius, float thickness, int sections) {
			DrawCircle(into, outerRadius, outerRadius, thickness, sections);
		}
		
		/// <summary>
		/// Steps the angle by 2π/sections starting from sin 0, cos 1, so the first pair sits on the
		/// positive y axis; with sections 4 the pairs fall at 0, 90, 180 and 270 degrees.
		/// </summary>
		public static void DrawCircle(Drawable into, float xRadius, float yRadius, float thickness, int sections) {
			into.StartCustomMesh(sections * 2, sections * 2);
			
			
			float angle = (float)(Math.PI / (sections / 2f));
			
			float ySquash = yRadius / xRadius;
			
			for (int i = 0; i < sections; ++i) {
				float vertX = (float)Math.Sin(i * angle);
				float vertY = (float)Math.Cos(i * angle);
				float outerVertX = vertX * xRadius;
				float outerVertY = vertY * yRadius;
				
				// The inner offset runs along the ellipse normal: for the point (xRadius·sin,
				// yRadius·cos) the normal is proportional to (sin·yRadius/xRadius, cos),
				// normalized here, so the band keeps the same thickness all round.
				float innerVertX = vertX * ySquash;
				float innerVertY = vertY;
				
				float length = (float)Math.Sqrt(innerVertX * innerVertX + innerVertY * innerVertY);
				innerVertX /= length;
				innerVertY /= length;
				
				into.Vertex(outerVertX, outerVertY);
				into.Vertex(outerVertX - innerVertX * thickness, outerVertY - innerVertY * thickness);
			}
			
			for (int i = 0; i < sections; ++i) {
				// The modulo joins the last pair back to the first, closing the ring.
				int next = (i + 1) % sections;
				
				into.Triangle(i * 2, next * 2, next * 2 + 1);
				into.Triangle(i * 2, i * 2 + 1, next * 2 + 1);
			}
			
			into.DoneCustomMesh();
		}

		//Shorten sections should be half of the amount of sections you want to shorten by
		public static void DrawWedge(Drawable into, float outerRadius, float thickness, int sections, int pieces, int shortenSections = 0) {
			DrawWedge(into, outerRadius, outerRadius, thickness, sections, pieces, shortenSections);
		}

		//Shorten sections should be half of the amount of sections you want to shorten by
		public static void DrawWedge(Drawable into, float xRadius, float yRadius, float thickness, int sections, int pieces, int shortenSections = 0) {
			// Sections 36 and pieces 4 give 18 triangles and 20 vertices, ten pairs spanning 90
			// degrees; shortenSections 1 becomes 2, giving 16 triangles and 18 vertices, spanning
			// 80 degrees.
			if (shortenSections > 0) {
				shortenSections *= 2;
				sections -= sections % pieces;
			}

			int verts;
			int tris;

			if (shortenSections <= 0) {
				tris = (sections / pieces) * 2;
				verts = tris + 2;
			} else {
				tris = (sections / pieces) * 2 - shortenSections;
				verts = tris + 2;
			}

			DrawWedge_Internal(into, verts, tris, xRadius, yRadius, thickness, sections, pieces, shortenSections / 2);
		}

		private static void DrawWedge_Internal(Drawable into, int verts, int tris, float xRadius, float yRadius, float thickness, int sections, int pieces, int skipSections) {
			into.StartCustomMesh(verts, tris);


			float angle = (float) (Math.PI / (sections / 2f));

			float ySquash = yRadius / xRadius;

			for (int i = 0; i < verts / 2; ++i) {
				float vertX = (float) Math.Sin(i * angle);
				float vertY = (float) Math.Cos(i * angle);
				float outerVertX = vertX * xRadius;
				float outerVertY = vertY * yRadius;

				into.Vertex(outerVertX, outerVertY);

				// At the two ends the inner vertex is placed where the neighbouring pair's inner
				// vertex goes, so the wedge's end edges slant.
				if (i == 0) {
					vertX = (float) Math.Sin((i + 1) * angle);
					vertY = (float) Math.Cos((i + 1) * angle);

					outerVertX = vertX * xRadius;
					outerVertY = vertY * yRadius;
				}

				if (i == (verts / 2) - 1) {
					vertX = (float) Math.Sin((i - 1) * angle);
					vertY = (float) Math.Cos((i - 1) * angle);

					outerVertX = vertX * xRadius;
					outerVertY = vertY * yRadius;
				}

				float innerVertX = vertX * ySquash;
				float innerVertY = vertY;

				float length = (float) Math.Sqrt(innerVertX * innerVertX + innerVertY * innerVertY);
				innerVertX /= length;
				innerVertY /= length;

				into.Vertex(outerVertX - innerVertX * thickness, outerVertY - innerVertY * thickness);
			}

			// With verts equal to tris + 2, the last quad ends exactly on the last pair and no
			// quad wraps back to the start.
			for (int i = 0; i < tris / 2; ++i) {
				int next = (i + 1) % sections;

				into.Triangle(i * 2, next * 2, next * 2 + 1);
				into.Triangle(i * 2, i * 2 + 1, next * 2 + 1);
			}

			into.DoneCustomMesh();
		}
	}
}
