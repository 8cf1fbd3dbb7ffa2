/*
 * An elliptical ring shape whose mesh and outline come from CircleDrawer, using the stored radii,
 * thickness and section count. Init only stores these values, so the caller must call Create
 * afterwards to build the mesh, as ArrowContainer does.
 */
using CrusadersGame.GameUtils;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class CircleDrawable : OutlinedShapeDrawable
    {
        float outerRadiusX;
        float outerRadiusY;
        float thickness;
        int sections;

        public CircleDrawable() : base("FormationAbilityCircle")
        {
        }

        public void Init(float outerRadiusX, float outerRadiusY, float thickness, int sections)
        {
            this.outerRadiusX = outerRadiusX;
            this.outerRadiusY = outerRadiusY;
            this.thickness = thickness;
            this.sections = sections;
        }

        /// <summary>
        /// Uses the same radius for X and Y, which gives a true circle.
        /// </summary>
        public void Init(float outerRadius, float thickness, int sections)
        {
            Init(outerRadius, outerRadius, thickness, sections);
        }

        protected override void CreateMesh(Drawable into)
        {
            CircleDrawer.DrawCircle(into, outerRadiusX, outerRadiusY, thickness, sections);
        }

        protected override List<List<int>> GetOutlineIndices()
        {
            return CircleDrawer.GetOutlineIndices(sections);
        }
    }
}
