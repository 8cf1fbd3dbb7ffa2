/*
 * Splits a simple polygon into triangles by ear clipping and returns them as triples of indices
 * into the input points. Triangulate orders the vertices using the sign from Area. It then
 * repeatedly asks Snip whether three consecutive remaining vertices form an ear that no other
 * remaining vertex lies in, using InsideTriangle, and removes the middle vertex of each ear it
 * cuts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace UnityGameEngine.Utilities
{
	public class Triangulator
	{
		public Triangulator(Vector2[] points)
		{
			this.m_points = new List<Vector2>(points);
		}

		public int[] Triangulate()
		{
			List<int> triangles = new List<int>();
			int count = this.m_points.Count;
			if (count < 3)
			{
				return triangles.ToArray();
			}
			int[] vertexIndices = new int[count];
			// Shoelace sign: the unit square listed (0,0),(1,0),(1,1),(0,1) has area 1 and is kept
			// in order, while a negative area reverses the list so the walk goes
			// counter-clockwise.
			if (this.Area() > 0f)
			{
				for (int i = 0; i < count; i++)
				{
					vertexIndices[i] = i;
				}
			}
			else
			{
				for (int j = 0; j < count; j++)
				{
					vertexIndices[j] = count - 1 - j;
				}
			}
			int remaining = count;
			// After 2 * remaining tries with no ear cut, the triangles found so far are returned.
			int attemptsLeft = 2 * remaining;
			int k = 0;
			int v = remaining - 1;
			while (remaining > 2)
			{
				if (attemptsLeft-- <= 0)
				{
					return triangles.ToArray();
				}
				int u = v;
				if (remaining <= u)
				{
					u = 0;
				}
				v = u + 1;
				if (remaining <= v)
				{
					v = 0;
				}
				int w = v + 1;
				if (remaining <= w)
				{
					w = 0;
				}
				if (this.Snip(u, v, w, remaining, vertexIndices))
				{
					triangles.Add(vertexIndices[u]);
					triangles.Add(vertexIndices[v]);
					triangles.Add(vertexIndices[w]);
					k++;
					// Removes the ear's middle vertex by shifting later entries down; a square
					// yields two triangles, six indices.
					int target = v;
					for (int l = v + 1; l < remaining; l++)
					{
						vertexIndices[target] = vertexIndices[l];
						target++;
					}
					remaining--;
					attemptsLeft = 2 * remaining;
				}
			}
			// Reversing the flat list reverses both the triangle order and each triangle's vertex
			// order.
			triangles.Reverse();
			return triangles.ToArray();
		}

		private float Area()
		{
			int count = this.m_points.Count;
			float doubleArea = 0f;
			int index = count - 1;
			int i = 0;
			while (i < count)
			{
				Vector2 previousPoint = this.m_points[index];
				Vector2 point = this.m_points[i];
				doubleArea += previousPoint.x * point.y - point.x * previousPoint.y;
				index = i++;
			}
			return doubleArea * 0.5f;
		}

		private bool Snip(int u, int v, int w, int n, int[] V)
		{
			int pointIndex = 0;
			Vector2 a = this.m_points[V[u]];
			Vector2 b = this.m_points[V[v]];
			Vector2 c = this.m_points[V[w]];
			// Clockwise or near-degenerate corners, whose cross product is below Mathf.Epsilon,
			// are not ears.
			if (Mathf.Epsilon > (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x))
			{
				return false;
			}
			while (pointIndex < n)
			{
				if (pointIndex == u || pointIndex == v || pointIndex == w)
				{
					pointIndex++;
				}
				else
				{
					Vector2 p = this.m_points[V[pointIndex]];
					if (this.InsideTriangle(a, b, c, p))
					{
						return false;
					}
					pointIndex++;
				}
			}
			return true;
		}

		private bool InsideTriangle(Vector2 A, Vector2 B, Vector2 C, Vector2 P)
		{
			float bcX = C.x - B.x;
			float bcY = C.y - B.y;
			float caX = A.x - C.x;
			float caY = A.y - C.y;
			float abX = B.x - A.x;
			float abY = B.y - A.y;
			float apX = P.x - A.x;
			float apY = P.y - A.y;
			float bpX = P.x - B.x;
			float bpY = P.y - B.y;
			float cpX = P.x - C.x;
			float cpY = P.y - C.y;
			float bcCrossBp = bcX * bpY - bcY * bpX;
			float abCrossAp = abX * apY - abY * apX;
			float caCrossCp = caX * cpY - caY * cpX;
			// Points on an edge count as inside, which also rejects the ear.
			return bcCrossBp >= 0f && caCrossCp >= 0f && abCrossAp >= 0f;
		}

		private List<Vector2> m_points = new List<Vector2>();
	}
}
