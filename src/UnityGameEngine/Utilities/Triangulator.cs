using System;
using System.Collections.Generic;
using UnityEngine;
namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// Ear-clipping triangulation of a polygon given in order; returns index triples into the input
	/// array.
	/// </summary>
	public class Triangulator
	{
		public Triangulator(Vector2[] points)
		{
			this.m_points = new List<Vector2>(points);
		}

		public int[] Triangulate()
		{
			List<int> list = new List<int>();
			int count = this.m_points.Count;
			// Fewer than 3 points gives an empty array.
			if (count < 3)
			{
				return list.ToArray();
			}
			int[] array = new int[count];
			// A positive signed area means counter-clockwise order. Otherwise the order is
			// reversed, so ears are always tested counter-clockwise.
			if (this.Area() > 0f)
			{
				for (int i = 0; i < count; i++)
				{
					array[i] = i;
				}
			}
			else
			{
				for (int j = 0; j < count; j++)
				{
					array[j] = count - 1 - j;
				}
			}
			int num = count;
			// Allows 2 × remaining attempts without finding an ear, then returns the triangles
			// found so far. This ends the loop on degenerate or self-intersecting input.
			int num2 = 2 * num;
			int k = 0;
			int num3 = num - 1;
			while (num > 2)
			{
				if (num2-- <= 0)
				{
					return list.ToArray();
				}
				int num4 = num3;
				if (num <= num4)
				{
					num4 = 0;
				}
				num3 = num4 + 1;
				if (num <= num3)
				{
					num3 = 0;
				}
				int num5 = num3 + 1;
				if (num <= num5)
				{
					num5 = 0;
				}
				if (this.Snip(num4, num3, num5, num, array))
				{
					int num6 = array[num4];
					int num7 = array[num3];
					int num8 = array[num5];
					list.Add(num6);
					list.Add(num7);
					list.Add(num8);
					k++;
					// Removes the ear tip v by shifting the later entries left.
					int num9 = num3;
					for (int l = num3 + 1; l < num; l++)
					{
						array[num9] = array[l];
						num9++;
					}
					num--;
					num2 = 2 * num;
				}
			}
			// Reversing the whole list also reverses each triple, which flips the winding of every
			// triangle.
			list.Reverse();
			return list.ToArray();
		}

		private float Area()
		{
			int count = this.m_points.Count;
			float num = 0f;
			int index = count - 1;
			int i = 0;
			while (i < count)
			{
				Vector2 vector = this.m_points[index];
				Vector2 vector2 = this.m_points[i];
				// Shoelace sum: the unit square (0,0),(1,0),(1,1),(0,1) gives an area of +1.
				num += vector.x * vector2.y - vector2.x * vector.y;
				index = i++;
			}
			return num * 0.5f;
		}

		private bool Snip(int u, int v, int w, int n, int[] V)
		{
			int num = 0;
			Vector2 a = this.m_points[V[u]];
			Vector2 b = this.m_points[V[v]];
			Vector2 c = this.m_points[V[w]];
			// Rejects reflex and collinear corners, where the cross product is below Epsilon.
			if (Mathf.Epsilon > (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x))
			{
				return false;
			}
			while (num < n)
			{
				if (num == u || num == v || num == w)
				{
					num++;
				}
				else
				{
					Vector2 p = this.m_points[V[num]];
					if (this.InsideTriangle(a, b, c, p))
					{
						return false;
					}
					num++;
				}
			}
			return true;
		}

		private bool InsideTriangle(Vector2 A, Vector2 B, Vector2 C, Vector2 P)
		{
			float num = C.x - B.x;
			float num2 = C.y - B.y;
			float num3 = A.x - C.x;
			float num4 = A.y - C.y;
			float num5 = B.x - A.x;
			float num6 = B.y - A.y;
			float num7 = P.x - A.x;
			float num8 = P.y - A.y;
			float num9 = P.x - B.x;
			float num10 = P.y - B.y;
			float num11 = P.x - C.x;
			float num12 = P.y - C.y;
			float num13 = num * num10 - num2 * num9;
			float num14 = num5 * num8 - num6 * num7;
			float num15 = num3 * num12 - num4 * num11;
			// A point lying on an edge counts as inside, which rejects that ear.
			return num13 >= 0f && num15 >= 0f && num14 >= 0f;
		}

		private List<Vector2> m_points = new List<Vector2>();
	}
}
