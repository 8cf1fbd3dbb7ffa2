/*
 * Draws arrows between formation endpoints, plus a ring on each source, using pooled drawables.
 * SetArrows clears the old layout and sets the colour. It then takes one arrow per ArrowData,
 * longest first, and one circle per distinct source, including any additional sources, and records
 * every endpoint. Finally it calls Update, which places everything from the endpoints' current
 * global locations. Update can be called again to follow moving endpoints, and Clear returns all
 * drawables to the pools. OnArrowsChanged is raised only through FireArrowsChanged.
 */
using Prime31;
using System;
using System.Collections.Generic;
using System.Linq;
using static CrusadersGame.GameScreen.Formation;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class ArrowContainer : OutlinedShapedContainerDrawable
    {
        /// <summary>
        /// Serves as both the arrow's init radius and the circle's horizontal radius; YScale
        /// flattens the circle into an ellipse, 48 × 0.635 = 30.48 high.
        /// </summary>
        public static readonly float Radius = 48;
        public static readonly float YScale = 0.635f;

        public static readonly Color BUFF_COLOR = new Color(76f / 255, 221f / 255, 27f / 255, 1);
        public static readonly Color REQUIREMENT_COLOR = new Color(253f / 255, 141f / 255, 0f / 255, 1);
        public static readonly Color DEBUFF_COLOR = new Color(1, 0f / 255, 0f / 255, 1);

        public Action OnArrowsChanged;

        protected Color currentColor;
        /// <summary>
        /// The pools own the drawables, and the active lists record which ones are currently added
        /// as components, so that Clear can remove them and hand them back.
        /// </summary>
        private ObjectPool<ArrowDrawable> allArrowClips = new ObjectPool<ArrowDrawable>();
        private ObjectPool<CircleDrawable> allCircleClips = new ObjectPool<CircleDrawable>();
        private List<ArrowDrawable> activeArrowClips = new List<ArrowDrawable>();
        private List<CircleDrawable> activeCircleClips = new List<CircleDrawable>();

        private List<Pair<ArrowData, ArrowDrawable>> arrows = new List<Pair<ArrowData, ArrowDrawable>>();
        private List<Pair<IArrowEndpoint, CircleDrawable>> sources = new List<Pair<IArrowEndpoint, CircleDrawable>>();
        private HashSet<IArrowEndpoint> allArrowPoints = new HashSet<IArrowEndpoint>();

        public ArrowContainer()
        {
        }

        /// <summary>
        /// Builds a pooled arrow's mesh only once; a reused arrow keeps its geometry and is only
        /// retinted, so currentColor must be set before this call, with the border at 65% of it.
        /// </summary>
        private ArrowDrawable GetNewArrowClip()
        {
            var arrow = allArrowClips.GetNextObject();
            if (!arrow.HasMesh)
            {
                arrow.Init(Radius, 7, 24);
            }
            arrow.ColorLayer.Tint = currentColor;
            arrow.BorderLayer.Tint = currentColor * 0.65f;
            activeArrowClips.Add(arrow);
            AddComponent(arrow);
            return arrow;
        }

        private CircleDrawable GetNewCircleClip()
        {
            var circle = allCircleClips.GetNextObject();
            if (!circle.HasMesh)
            {
                // Horizontal radius 48, vertical 30.48, thickness 8 and 20 sections; Create has to
                // follow Init to build the mesh.
                circle.Init(Radius, Radius * YScale, 8, 20);
                circle.Create();
            }
            circle.ColorLayer.Tint = currentColor;
            circle.BorderLayer.Tint = currentColor * 0.65f;
            activeCircleClips.Add(circle);
            AddComponent(circle);
            return circle;
        }

        /// <summary>
        /// Can repeat an endpoint, because it lists one source per arrow and then every circle's
        /// source as well.
        /// </summary>
        public IEnumerable<IArrowEndpoint> AllSources
        {
            get
            {
                return arrows.Select(p => p.First.Source).Concat(sources.Select(s => s.First));
            }
        }

        public IEnumerable<IArrowEndpoint> AllTargets
        {
            get
            {
                return arrows.Select(p => p.First.Target);
            }
        }

        public IEnumerable<IArrowEndpoint> AllArrowPoints
        {
            get
            {
                return allArrowPoints;
            }
        }

        public void SetArrows(IEnumerable<ArrowData> arrowLayout, Color color, IEnumerable<IArrowEndpoint> additionalSources = null)
        {
            currentColor = color;
            Clear();

            // Distance is measured between global locations, so the longest arrow is added as a
            // component first and the shortest last. arrowLayout is enumerated several times in
            // this method, so it must yield the same items each time.
            foreach (ArrowData data in arrowLayout.OrderByDescending(ad => (ad.Source.GetSourceLocationGlobal() - ad.Target.GetTargetLocationGlobal()).Length))
            {
                ArrowDrawable newC = GetNewArrowClip();
                arrows.Add(new Pair<ArrowData, ArrowDrawable>(data, newC));
            }

            IEnumerable<IArrowEndpoint> arrowSources = arrowLayout.Select(data => data.Source);
            if (additionalSources != null)
            {
                arrowSources = arrowSources.Concat(additionalSources);
            }
            // Uses endpoint equality, so a source shared by several arrows, or also passed as an
            // additional source, gets a single circle.
            arrowSources = arrowSources.Distinct();

            foreach (var source in arrowSources)
            {
                CircleDrawable newC = GetNewCircleClip();
                sources.Add(new Pair<IArrowEndpoint, CircleDrawable>(source, newC));
            }

            allArrowPoints.AddRange(arrowLayout.Select(a => a.Source));
            allArrowPoints.AddRange(arrowLayout.Select(a => a.Target));
            if (additionalSources != null)
            {
                allArrowPoints.AddRange(additionalSources);
            }

            // Positions the new drawables straight away instead of leaving them at their pooled
            // positions.
            Update();
        }

        public void FireArrowsChanged()
        {
            if (OnArrowsChanged != null)
            {
                OnArrowsChanged();
            }
        }

        public void Update()
        {
            foreach (var pair in arrows)
            {
                ArrowData data = pair.First;
                ArrowDrawable drawable = pair.Second;
                VectorD sourceLoc = GlobalToLocal(data.Source.GetSourceLocationGlobal());
                VectorD targetLoc = GlobalToLocal(data.Target.GetTargetLocationGlobal());

                drawable.X = (float)sourceLoc.x;
                drawable.Y = (float)sourceLoc.y;

                // For a target 100 units to the right, difVec is (100, 0), angle is 0 − 90 = −90,
                // and adjustedAngle is also −90.
                Vector2 difVec = (Vector2)(targetLoc - sourceLoc);
                Vector2 difDir = difVec.normalized;
                // Dividing y by YScale × 0.8 (0.508) stretches the vertical part, so the base
                // angle follows the flattened ring.
                Vector2 adjutedDir = new Vector2(difDir.x, difDir.y / (YScale * 0.8f)).normalized;

                // Subtracts the ring radius and 30 more. A distance of 200 gives 122, which is
                // shown. A distance of 100 gives 22, and the arrow is hidden because 22 is not
                // above 35.
                float length = difVec.magnitude - Radius - 30;
                double angle = Math.Atan2(-difVec.y, difVec.x) * 180 / Math.PI - 90;
                double adjustedAngle = Math.Atan2(-adjutedDir.y, adjutedDir.x) * 180 / Math.PI - 90;

                // A point on an ellipse with radii 43 and 43 × 0.635. For a target to the right,
                // the angle −180 gives (−43, 0) with magnitude 43; for a target straight up or
                // down, the magnitude is about 27.3. SetArrow receives this as the base's distance
                // from the centre.
                Vector2 innerPos = new Vector2((float)Math.Cos((adjustedAngle - 90) * Math.PI / 180) * (Radius - 5), (float)Math.Sin((adjustedAngle - 90) * Math.PI / 180) * (Radius - 5) * YScale);

                drawable.SetArrow(length, innerPos.magnitude, (float)(adjustedAngle - angle));
                drawable.Rotation = (float)angle;

                drawable.Visible = length > 35;
            }

            foreach (var pair in sources)
            {
                IArrowEndpoint source = pair.First;
                CircleDrawable drawable = pair.Second;

                VectorD sourceLoc = GlobalToLocal(source.GetSourceLocationGlobal());
                drawable.X = (float)sourceLoc.x;
                drawable.Y = (float)sourceLoc.y;
            }
        }

        /// <summary>
        /// Removes each active drawable from the display and returns it to its pool, then empties
        /// every list, so AllSources, AllTargets and AllArrowPoints come back empty.
        /// </summary>
        public void Clear()
        {
            foreach (var ac in activeArrowClips)
            {
                RemoveComponent(ac);
                allArrowClips.ReturnObject(ac);
            }
            activeArrowClips.Clear();

            foreach (var cc in activeCircleClips)
            {
                RemoveComponent(cc);
                allCircleClips.ReturnObject(cc);
            }
            activeCircleClips.Clear();

            arrows.Clear();
            sources.Clear();
            allArrowPoints.Clear();
        }
    }
}
