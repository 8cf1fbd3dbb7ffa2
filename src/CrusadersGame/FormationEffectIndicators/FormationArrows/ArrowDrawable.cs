/*
 * A mesh arrow whose tip section can be stretched and whose base section can be rotated without
 * rebuilding the mesh. Init builds the mesh at a length of 220 and sorts each layer's vertices by
 * whether y is above 100. The end group is stored with the 220 subtracted; the base group is
 * stored as built. SetArrow rewrites vertices from these stored positions, so repeated calls do
 * not pile up. SetArrow does nothing until a mesh exists.
 */
using System;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class ArrowDrawable : OutlinedShapeDrawable
    {
        float length;
        float innerRadius;
        float thickness;
        float arrowWidth;

        /// <summary>
        /// Each entry is a vertex index plus the position that SetArrow transforms. End entries are
        /// relative to zero length, base entries are as built.
        /// </summary>
        List<Pair<int, Vector2>> colorEndVertices = new List<Pair<int, Vector2>>();
        List<Pair<int, Vector2>> borderEndVertices = new List<Pair<int, Vector2>>();
        List<Pair<int, Vector2>> glowEndVertices = new List<Pair<int, Vector2>>();
        List<Pair<int, Vector2>> colorBaseVertices = new List<Pair<int, Vector2>>();
        List<Pair<int, Vector2>> borderBaseVertices = new List<Pair<int, Vector2>>();
        List<Pair<int, Vector2>> glowBaseVertices = new List<Pair<int, Vector2>>();

        public ArrowDrawable() : base("FormationAbilityArrow")
        {
        }

        public void Init(float radius, float thickness, float arrowWidth)
        {
            // With ArrowContainer's radius of 48 this gives 45.2.
            innerRadius = radius - 2.8f;
            // Built long on purpose: the end vertices land at 45.2 + 220 − 16.8 = 248.4 and the
            // tip at 265.2, while the base vertices stay at or below 9.8, so the threshold of 100
            // splits them cleanly.
            length = 220;
            this.thickness = thickness;
            this.arrowWidth = arrowWidth;
            Create();

            // Stores 248.4 − 220 = 28.4 for the end vertices. These lists are only appended to, so
            // Init must run once per drawable.
            GetMatchingVertGroup(ColorLayer, ref colorEndVertices, v => v.y > 100, v => v + (Vector2.down * length));
            GetMatchingVertGroup(BorderLayer, ref borderEndVertices, v => v.y > 100, v => v + (Vector2.down * length));
            GetMatchingVertGroup(GlowLayer, ref glowEndVertices, v => v.y > 100, v => v + (Vector2.down * length));

            GetMatchingVertGroup(ColorLayer, ref colorBaseVertices, v => v.y <= 100, v => v);
            GetMatchingVertGroup(BorderLayer, ref borderBaseVertices, v => v.y <= 100, v => v);
            GetMatchingVertGroup(GlowLayer, ref glowBaseVertices, v => v.y <= 100, v => v);
        }

        public float Length
        {
            get
            {
                return length;
            }
        }

        public float Radius
        {
            get
            {
                return innerRadius;
            }
        }

        public void SetArrow(float length, float innerDist, float angleOffset)
        {
            if (!HasMesh)
                return;
            // Length reports the argument minus 24, but never below 20: 122 gives 98, and 30 gives
            // 20. The end vertices below are moved by the argument itself, so an argument of 122
            // puts them at 28.4 + 122 = 150.4.
            this.length = Math.Max(length - 24, 20);

            SetGroupVerts(ColorLayer, colorEndVertices, v => v + (Vector2.up * length));
            SetGroupVerts(BorderLayer, borderEndVertices, v => v + (Vector2.up * length));
            SetGroupVerts(GlowLayer, glowEndVertices, v => v + (Vector2.up * length));

            // Rotates the base about the origin by angleOffset degrees, then lifts it by innerDist
            // so it sits on the ring's edge.
            var baseRotate = Matrix4x4.TRS(new Vector3(), Quaternion.Euler(0, 0, angleOffset), new Vector3(1, 1, 1));
            SetGroupVerts(ColorLayer, colorBaseVertices, v => (Vector2)baseRotate.MultiplyPoint(v) + (Vector2.up * innerDist));
            SetGroupVerts(BorderLayer, borderBaseVertices, v => (Vector2)baseRotate.MultiplyPoint(v) + (Vector2.up * innerDist));
            SetGroupVerts(GlowLayer, glowBaseVertices, v => (Vector2)baseRotate.MultiplyPoint(v) + (Vector2.up * innerDist));
        }

        /// <summary>
        /// Builds 13 vertices and 11 triangles. With innerRadius 45.2 and thickness 7, topWidth is
        /// 45.2 / 30 × 9.8 ≈ 14.77 and middleWidth is 1.75 + 7.38 ≈ 9.13.
        /// </summary>
        protected override void CreateMesh(Drawable into)
        {
            into.StartCustomMesh(13, 11);

            float topWidth = innerRadius / 30 * 9.8f;
            into.Vertex(-topWidth, 0);
            into.Vertex(-1.4f, 1.4f);
            into.Vertex(1.4f, 1.4f);
            into.Vertex(topWidth, 0);

            float middleWidth = thickness * 0.25f + topWidth * 0.5f;
            into.Vertex(-middleWidth, 4.9f);
            into.Vertex(middleWidth, 4.9f);

            //bottom
            into.Vertex(-thickness * 0.5f, 9.8f);
            into.Vertex(thickness * 0.5f, 9.8f);
            into.Vertex(-arrowWidth * 0.5f, innerRadius + length - 16.8f);
            into.Vertex(-thickness * 0.5f, innerRadius + length - 16.8f);
            into.Vertex(thickness * 0.5f, innerRadius + length - 16.8f);
            into.Vertex(arrowWidth * 0.5f, innerRadius + length - 16.8f);

            into.Vertex(0, innerRadius + length);

            //head
            into.Triangle(0, 1, 4);
            into.Triangle(1, 5, 4);
            into.Triangle(1, 2, 5);
            into.Triangle(2, 3, 5);

            //body
            into.Triangle(4, 7, 6);
            into.Triangle(4, 5, 7);

            //tail
            into.Triangle(6, 10, 9);
            into.Triangle(6, 7, 10);

            //arrow
            into.Triangle(8, 9, 12);
            into.Triangle(9, 10, 12);
            into.Triangle(10, 11, 12);

            into.DoneCustomMesh();
        }

        /// <summary>
        /// Walks the perimeter: along the head, down the right side to the tip, back up the left
        /// side, and ends at vertex 4.
        /// </summary>
        protected override List<List<int>> GetOutlineIndices()
        {
            return new List<List<int>>() { new List<int>() { 0, 1, 2, 3, 5, 7, 10, 11, 12, 8, 9, 6, 4 } };
        }

        private void GetMatchingVertGroup(Drawable source, ref List<Pair<int, Vector2>> offsetList, Func<Vector2, bool> filter, Func<Vector2, Vector2> getOriginal)
        {
            var verts = source.GetSprite().GetMesh().vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                if (filter((Vector2)verts[i]))
                {
                    offsetList.Add(new Pair<int, Vector2>(i, getOriginal((Vector2)verts[i])));
                }
            }
        }

        /// <summary>
        /// Overwrites only the listed indices in the sprite's vertex array, then writes the array
        /// back and refreshes the mesh.
        /// </summary>
        private void SetGroupVerts(Drawable source, List<Pair<int, Vector2>> offsetList, Func<Vector2, Vector2> transform)
        {
            var verts = source.GetSprite().GetVertices();
            var cols = source.GetSprite().GetCustomColors();
            foreach (var pair in offsetList)
            {
                int i = pair.First;
                verts[i] = (Vector2)transform(pair.Second);
            }
            source.GetSprite().SetVertices(verts);
            source.GetSprite().RefreshMesh();
        }

        /// <summary>
        /// A simpler placement: the arrow length is the distance minus 17, the base sits 38 from
        /// the centre with no angle offset, and the rotation comes from atan2(dy, −dx) + 90 with no
        /// ellipse adjustment.
        /// </summary>
        public void DoArrowCalculations(VectorD sourceLoc, VectorD targetLoc)
        {
            X = (float)sourceLoc.x;
            Y = (float)sourceLoc.y;

            double difX = targetLoc.x - sourceLoc.x;
            double difY = targetLoc.y - sourceLoc.y;

            float remainingDistance = (float)Math.Sqrt(difX * difX + difY * difY) - 17;
            SetArrow(remainingDistance, 38, 0);

            Rotation = (float)(Math.Atan2(difY, -difX) * 180 / Math.PI) + 90;
        }
    }
}
