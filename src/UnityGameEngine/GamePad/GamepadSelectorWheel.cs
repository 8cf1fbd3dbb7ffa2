/*
 * Builds and drives a radial gamepad menu: GamepadSelectorWheel turns a list of
 * GamepadSelectorWheelDetails into ring wedges, with one pooled GamepadSelectorWheelItem per
 * entry, and maps analog-stick angles to a selected wedge. Init stores the layout and redraws
 * meshes only when the segment count, radius or thickness changed. It then rebuilds the items and
 * selects either the default entry or the previous index. Pooled wedge pieces and items are reset
 * and returned on every rebuild and on Clear, which also detaches the wheel. Each entry's content
 * is confined to its wedge through a mask level numbered BASE_MASK plus its index, and activation
 * forwards a button to the entry's callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Linq;
using UnityGameEngine.Dialogs;

namespace UnityGameEngine.GamePad
{
    public class GamepadSelectorWheel
    {
        /// <summary>
        /// Root of the whole wheel; Init parents it to the gamepad layer and moves it to the wheel
        /// position, so every other piece uses coordinates relative to the wheel center.
        /// </summary>
        private Drawable holder = new Drawable();
        private Drawable selectHighlight = new Drawable();
        public bool Active;
        /// <summary>
        /// Added to holder before all other children; Init redraws it full screen each time.
        /// </summary>
        DialogBlocker fullScreenBlocker = new DialogBlocker();
        DialogBlockerInfo fullScreenBlockerInfo = new DialogBlockerInfo();

        /// <summary>
        /// Dark disc, tinted black at 10% alpha in the constructor and redrawn as a circle of the
        /// outer radius by GenerateMeshes.
        /// </summary>
        Drawable blocker = new Drawable();

        //draw wedges lazy. return pool items on shut down
        ObjectPool<Drawable> wedgePool = new ObjectPool<Drawable>();
        /// <summary>
        /// Per-segment wedge pieces, index-aligned with activeItems and sectionCenterPoints: entry
        /// i of each list belongs to segment i, which SelectItem and IndicateSelectItem rely on.
        /// </summary>
        List<Drawable> activeBGs = new List<Drawable>();
        List<Drawable> activeHighlights = new List<Drawable>();
        List<Drawable> activeMasks = new List<Drawable>();
        List<Vector2> sectionCenterPoints = new List<Vector2>();

        //item pool
        ObjectPool<GamepadSelectorWheelItem> itemPool = new ObjectPool<GamepadSelectorWheelItem>();
        List<GamepadSelectorWheelItem> activeItems = new List<GamepadSelectorWheelItem>();

        //selected showing
        GamepadSelectorWheelItem selectedItem;
        /// <summary>
        /// Both start at -1, meaning nothing selected; after a successful SelectItem they hold the
        /// same index, and SelectItem treats a request for previousItemIndex as a no-op.
        /// </summary>
        int previousItemIndex = -1;
        int currentItemIndex = -1;
        /// <summary>
        /// Starting rotation in degrees for the first wedge in DrawWedges.
        /// </summary>
        const float wheel_angle_offset = -90;
        Drawable selectedItemDisplay;
        public Color WedgeColor;

        /// <summary>
        /// Mask level of segment 0; segment i uses BASE_MASK + i for both its mask wedge and its
        /// item, so 4 segments use levels 8 to 11.
        /// </summary>
        const int BASE_MASK = 8;
        /// <summary>
        /// Scale applied to the selected wedge pieces, its item and the selection highlight; 1
        /// restores the unselected size.
        /// </summary>
        const float select_up_scale = 1.025f;

        #region Main Methods

        //meta
        Vector2 currentPosition;
        int currentSegments;
        int currentRadius;
        int currentThickness;

        /// <summary>
        /// Most recent tween from Select; tweens stay in tweenQueue from creation until
        /// SelectFinish returns the oldest to tweenPool.
        /// </summary>
        SimpleTween selecting;

        protected ObjectPool<SimpleTween> tweenPool = new ObjectPool<SimpleTween>();
        protected Queue<SimpleTween> tweenQueue = new Queue<SimpleTween>();

        /// <summary>
        /// Only builds the static hierarchy and colors; nothing is drawn until Init supplies a
        /// radius, thickness and entry list.
        /// </summary>
        public GamepadSelectorWheel()
        {
            holder.addChild(fullScreenBlocker);
            holder.addChild(blocker);
            holder.addChild(selectHighlight);

            fullScreenBlocker.Info = fullScreenBlockerInfo;
            blocker.Tint = Color.black;
            blocker.Alpha = 0.1f;
            WedgeColor = GamepadUtils.GamepadSelectorWheelColors.WedgeBase;
            selectHighlight.Tint = new Color(0.85f, 0.85f, 0.85f);
            selectHighlight.Alpha = 0.75f;

            holder.SetGameObjectName("Selection Wheel");
            selectHighlight.SetGameObjectName("Select Highlight");
            blocker.SetGameObjectName("Blocker");
            fullScreenBlocker.SetGameObjectName("Full Screen Blocker");
        }

        /// <summary>
        /// Returns a copy of the selected entry's struct, or null before any selection.
        /// </summary>
        public GamepadSelectorWheelDetails? GetSelectedWedgeDetails()
        {
            if (selectedItem != null)
            {
                return selectedItem.Details;
            }
            return null;
        }
        /// <summary>
        /// Rebuilds with new entries at the last stored position and size; meshes are redrawn only
        /// if the entry count changes, otherwise the current index is kept. Before any Init the
        /// stored radius and thickness are 0.
        /// </summary>
        public void Refresh(List<GamepadSelectorWheelDetails> details)
        {
            if (details == null) {
                return;
            }
            Init(currentPosition, currentRadius, currentThickness, details);
        }
        public void Init(Vector2 position, int outerRadius, int thickness, List<GamepadSelectorWheelDetails> details)
        {
            if(details == null)
            {
                return;
            }

            // Compares against the previous layout before overwriting it; after Clear the segment
            // count is 0, so any non-empty list forces regeneration and a fresh default selection.
            bool generate = (details.Count != currentSegments || currentRadius != outerRadius || currentThickness != thickness);

            currentPosition = position;
            currentRadius = outerRadius;
            currentThickness = thickness;
            currentSegments = details.Count;
            
            // The blocker is a child of holder, which is moved to position, so offsetting it by
            // minus the position puts its origin back at the screen origin.
            fullScreenBlocker.DrawFullScreen();
            fullScreenBlocker.X = -position.x;
            fullScreenBlocker.Y = -position.y;
            
            // Re-adding on every call re-parents the wheel into the gamepad layer after Clear
            // removed it.
            GamepadManager.Instance.GamepadLayer.addChild(holder);
            holder.X = position.x;
            holder.Y = position.y;
            
            if (generate)
            {
                GenerateMeshes(outerRadius, thickness);
            }
            
            // Items must be built after the meshes because GenerateWedgeItems reads
            // sectionCenterPoints and activeHighlights by index.
            GenerateWedgeItems(details);

            // Falls back to index 0 when no entry is flagged; only the first flagged entry counts.
            int defaultIndex = 0;
            for (int i = 0; i < details.Count; i++)
            {
                if (details[i].IsDefaultItem)
                {
                    defaultIndex = i;
                    break;
                }
            }
            // A new layout resets to the default entry; an unchanged one keeps the current index,
            // so refreshing a list of the same length leaves the selection where it was.
            if (generate)
            {
                SelectDefaultItem(defaultIndex);
            }
            else
            {
                ReselectItem();
            }

            Active = true;
        }
        void GenerateMeshes(int outerRadius, int thickness)
        {
            ClearWedges();
            // Rounds 360 down to a multiple of the segment count so each wedge gets a whole number
            // of divisions: 7 segments give 360 - 3 = 357, 51 per wedge, while 4 segments keep
            // 360. With no segments it stays 360 and only the circle is drawn.
            int degreeDivision = 360;
            if (currentSegments > 0)
            {
                degreeDivision = degreeDivision - (degreeDivision % currentSegments);
            }
            
            ShapeDrawer.DrawCircle(blocker, outerRadius, outerRadius, degreeDivision);
            DrawWedges(currentSegments, outerRadius, thickness, degreeDivision);

            GetCenterPoints(currentSegments, outerRadius, thickness);
        }
        /// <summary>
        /// Each item is placed at its segment's center point and masked with the same level as
        /// segment i's mask wedge; disabled entries are shown greyscale. The list must have exactly
        /// currentSegments entries, since sectionCenterPoints and activeHighlights are indexed by
        /// i.
        /// </summary>
        void GenerateWedgeItems(List<GamepadSelectorWheelDetails> details)
        {
            ClearItems();
            for (int i = 0; i < details.Count; i++)
            {
                var currentDetails = details[i];
                var currentCenterPoint = sectionCenterPoints[i];

                GamepadSelectorWheelItem itemDrawable = itemPool.GetNextObject();
                holder.addChild(itemDrawable);
                activeItems.Add(itemDrawable);
                itemDrawable.SetMasked(BASE_MASK + i, UnityGameEngine.Display.DrawableProperties.Masked.MaskLevel.OuterMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
                itemDrawable.Greyscale = !currentDetails.Enabled;
                itemDrawable.X = currentCenterPoint.x;
                itemDrawable.Y = currentCenterPoint.y;
                itemDrawable.Init(currentPosition, currentSegments, currentRadius, BASE_MASK + i, currentDetails);
                // Passes the segment's center point, not a unit direction, together with the ring
                // thickness to the entry's layout callback.
                itemDrawable.Details.LayoutComplete(currentCenterPoint, currentThickness);
                activeHighlights[i].Tint =
                    currentDetails.HighlightColor.HasValue ? 
                    currentDetails.HighlightColor.Value : 
                    GamepadUtils.GamepadSelectorWheelColors.Black;
            }
        }
        public void Clear()
        {
            // The loop advances only because each queued tween's OnFinish is SelectFinish, which
            // dequeues it; finishing tweens early this way also returns them to the pool.
            while(tweenQueue.Count > 0)
            {
                SimpleTween currTween = tweenQueue.Peek();
                if(currTween.OnFinish != null)
                {
                    currTween.OnFinish();
                }
                currTween.Stop();
            }

            ClearWedges();
            ClearItems();
            sectionCenterPoints.Clear();
            selectHighlight.ClearSprite();
            // Zeroing the segment count forces the next Init to regenerate meshes and reselect the
            // default.
            currentSegments = 0;
            holder.RemoveFromParent();
            Active = false;
        }
        //clear data from previous round
        void ClearWedges()
        {
            // Pool objects can come back as any of the three piece kinds, so scale, offset, alpha
            // and mask are restored to defaults before they are returned.
            foreach (Drawable piece in activeBGs.Concat(activeHighlights).Concat(activeMasks))
            {
                piece.ScaleY = piece.ScaleX = 1;
                piece.Y = piece.X = 0;
                piece.Alpha = 1;
                piece.ClearMask();
                piece.RemoveFromParent();
                wedgePool.ReturnObject(piece);
            }
            activeBGs.Clear();
            activeHighlights.Clear();
            activeMasks.Clear();
        }
        void ClearItems()
        {
            // Each item detaches its entry's WheelItem before going back to the pool, so the
            // caller's drawables are not left inside a pooled item.
            foreach (GamepadSelectorWheelItem item in activeItems)
            {
                item.Clear();
                item.RemoveFromParent();
                itemPool.ReturnObject(item);
            }
            activeItems.Clear();
        }
        //take analog input and decide which item should be selected.
        public void AnalogStickMoved(Vector2 direction)
        {
            // Dead zone: tilts shorter than 0.7 keep the current selection.
            if (direction.magnitude < 0.7f)
            {
                return;
            }

            // Reference direction for angle zero: up rotated a quarter turn by RotatePoint.
            Vector2 startDir = Vector2.up.RotatePoint(Mathf.PI * 0.5f);

            // Stick angle from that reference, from 0 up to 360 degrees.
            float valueToSegment = GamepadUtils.GetDegreesClockwise(startDir, direction);
            float[] validAngles = ValidAngleSteps(currentSegments);
            float closestAngle = 0;
            int closestIndex = 0;
            // Picks the last step whose start angle is not above the stick angle. With 4 segments
            // the steps are 0, 90, 180 and 270, so 100 degrees stops at index 1 and 300 runs
            // through to index 3. With no segments the loop is skipped and index 0 goes to
            // SelectItem.
            for (int i = 0; i < validAngles.Length; i++)
            {
                closestIndex = i;
                closestAngle = validAngles[i];
                if (i != validAngles.Length - 1 && validAngles[i + 1] > valueToSegment)
                {
                    break;
                }
            }
            SelectItem(closestIndex);
        }
        /// <summary>
        /// Start angle of each segment, spaced 360 / sections apart; 5 sections give 0, 72, 144,
        /// 216, 288.
        /// </summary>
        private float[] ValidAngleSteps(int sections)
        {
            float[] angles = new float[sections];
            float sectionMeasure = 360f / sections;
            float measure = 0;
            for (int i = 0; i < sections; i++)
            {
                angles[i] = measure;
                measure += sectionMeasure;
            }
            return angles;
        }
        //pass off to visual display
        public void SelectItem(int index)
        {
            // A request for the already selected index returns here without redoing the visuals;
            // SelectDefaultItem and ReselectItem set previousItemIndex to -1 to get past this
            // check.
            if(index == previousItemIndex)
            {
                previousItemIndex = currentItemIndex;
                return;
            }
            if (index < 0 || index >= activeItems.Count)
            {
                Debug.LogError("*ERROR*: trying to select an item in the wheel that doesnt exist (index out of bounds).");
                return;
            }

            // Order matters: the old item is shrunk while selectedItem still refers to it, because
            // IndicateSelectItem sends the selection-change callback to selectedItem.
            IndicateSelectItem(false, currentItemIndex);
            selectedItem = activeItems[index];
            IndicateSelectItem(true, index);

            // The shared highlight wedge is scaled up and rotated onto the chosen segment's
            // background piece.
            selectHighlight.ScaleX = selectHighlight.ScaleY = select_up_scale;
            selectHighlight.rotation = activeBGs[index].rotation;

            currentItemIndex = index;
            // Only one entry's CenterItem is in holder at a time; the previous one is detached
            // before the new one is added.
            if (selectedItemDisplay != null)
            {
                selectedItemDisplay.RemoveFromParent();
            }
            selectedItemDisplay = selectedItem.Details.CenterItem;
            holder.addChild(selectedItemDisplay);
            previousItemIndex = currentItemIndex;
        }
        /// <summary>
        /// Exits when nothing is selected yet or the index is -1, as happens on the first
        /// selection.
        /// </summary>
        void IndicateSelectItem(bool select, int index)
        {
            if(selectedItem == null)
            {
                return;
            }

            if(index < 0 || index >= sectionCenterPoints.Count)
            {
                return;
            }

            selectedItem.Details.SelectionChange(select);

            // Wedges scale about the wheel center, so the item is pushed outward by center *
            // (measure - 1) to stay at its wedge's scaled center: center (0, 100) when selected
            // gives displacement (0, 2.5) and position (0, 102.5), and deselecting gives zero
            // displacement.
            float measure = select ? select_up_scale : 1;
            Vector2 center = sectionCenterPoints[index];
            Vector2 displacement = center * (measure - 1);
            activeItems[index].X = center.x + displacement.x;
            activeItems[index].Y = center.y + displacement.y;
            activeItems[index].SelectionChanged(select, displacement);

            Drawable[] items = { activeBGs[index], activeHighlights[index], activeMasks[index], activeItems[index] };
            foreach (var item in items)
            {
                item.ScaleX = item.ScaleY = measure;
            }
        }
        /// <summary>
        /// Resetting both indices skips the deselect step and the repeat check, so the default is
        /// applied even when it matches the old index.
        /// </summary>
        void SelectDefaultItem(int defaultIndex)
        {
            currentItemIndex = -1;
            previousItemIndex = -1;
            SelectItem(defaultIndex);
        }
        /// <summary>
        /// Forgets previousItemIndex so the same index is reapplied to the rebuilt items.
        /// </summary>
        void ReselectItem()
        {
            previousItemIndex = -1;
            SelectItem(currentItemIndex);
        }

        /// <summary>
        /// Does nothing before a selection; disabled entries are filtered out in
        /// GamepadSelectorWheelItem.Activated.
        /// </summary>
        public void ActivateItem(GamepadButton button)
        {
            if (selectedItem == null)
            {
                return;
            }
            Debug.Log("Activated item #" + currentItemIndex);
            selectedItem.Activated(button);
        }

        //Setup pools
        private void DrawWedges(int segments, float outerRadius, float thickness, int sections)
        {
            if(segments <= 0)
            {
                return;
            }
            int sectionFudge;
            if(segments == 1)
            {
                sectionFudge = 0;
            }
            else
            {
                sectionFudge = 2;
            }
            // The first sectionSize only sets the start rotation and is then replaced by 360 /
            // sections. With 4 segments and 360 divisions, the start is -90 + 360/358 ≈ -88.99.
            // The outer piece is rotated by ≈ 88.99 and the two inner pieces by one degree less, ≈
            // 87.99, and each later segment adds 90.
            float sectionSize = 360f / (sections - sectionFudge);
            float checkSectionSize = 360f / segments;

            float rotationMeasure = wheel_angle_offset + sectionSize;

            sectionSize = 360f / (sections - sectionFudge + 2);

            float sectionPercent = 0;
            // The shared selection highlight is drawn once per generation, not per segment;
            // SelectItem only rotates and scales it.
            ShapeDrawer.DrawWedge(selectHighlight, outerRadius - thickness, 8, sections, currentSegments, sectionFudge + 2);

            Color col;
            for (int i = 0; i < segments; i++)
            {
                if (segments > 1)
                {
                    // Spreads mask tints from blue at the first segment to cyan at the last: 3
                    // segments give 0, 0.5 and 1.
                    sectionPercent = (float)i / (float)(segments - 1);
                }
                else
                {
                    sectionPercent = 0;
                }

                col = Color.Lerp(Color.blue, Color.cyan, sectionPercent);

                //get bg highlight
                Drawable highlightBg = wedgePool.GetNextObject();
                // Each segment takes three pool pieces, added in order: an outer dark piece kept
                // in activeHighlights, then two pieces 4 smaller in radius and 8 smaller in
                // thickness. The first of those is tinted WedgeColor and the second acts as mask
                // level BASE_MASK + i.
                highlightBg.ClearSprite();
                ShapeDrawer.DrawWedge(highlightBg, outerRadius, thickness, sections, currentSegments, sectionFudge);
                holder.addChild(highlightBg);
                activeHighlights.Add(highlightBg);
                // Only pieces still carrying the default name are renamed, so a reused piece keeps
                // the name from its first use even if it now plays another role.
                if (highlightBg.GetGameObjectName() == "Drawable")
                {
                    highlightBg.SetGameObjectName("Highlight Piece");
                }

                highlightBg.Tint = GamepadUtils.GamepadSelectorWheelColors.Black;

                //get wedge bg
                Drawable regularBg = wedgePool.GetNextObject();
                regularBg.ClearSprite();
                ShapeDrawer.DrawWedge(regularBg, outerRadius - 4, thickness - 8, sections, currentSegments, sectionFudge + 2);
                holder.addChild(regularBg);
                activeBGs.Add(regularBg);
                if (regularBg.GetGameObjectName() == "Drawable")
                {
                    regularBg.SetGameObjectName("Background Piece");
                }

                regularBg.Tint = WedgeColor;

                //get wedge highlight
                Drawable highlight = wedgePool.GetNextObject();
                highlight.ClearSprite();
                ShapeDrawer.DrawWedge(highlight, outerRadius - 4, thickness - 8, sections, currentSegments, sectionFudge + 2);
                holder.addChild(highlight);
                activeMasks.Add(highlight);
                if (highlight.GetGameObjectName() == "Drawable")
                {
                    highlight.SetGameObjectName("Mask Piece");
                }
                highlight.SetMask(BASE_MASK + i);

                highlight.Tint = col;

                highlightBg.rotation = -rotationMeasure;
                regularBg.rotation = highlight.rotation = -rotationMeasure - sectionSize;

                // Segments advance by an even 360 / segments, regardless of the rounded division
                // count.
                rotationMeasure += checkSectionSize;
            }
        }
        /// <summary>
        /// Midpoint of each wedge band: the point (0, radius - height/2) is rotated by 90 + width/2
        /// + i * width degrees with the standard rotation formula. With 4 sections, radius 100 and
        /// height 20, the start is (0, 90); the first angle, 135, gives about (-63.6, -63.6), and
        /// the next, 225, gives about (63.6, -63.6).
        /// </summary>
        private void GetCenterPoints(int sections, float radius, float height)
        {
            sectionCenterPoints.Clear();
            if(sections <= 0)
            {
                return;
            }
            float sectionWidth = 360f / sections;
            float currAngle = 90 + sectionWidth / 2;
            Vector2 start = new Vector2(0, radius - height / 2);
            for (int i = 0; i < sections; i++)
            {
                float cosCalc = Mathf.Cos(currAngle * Mathf.Deg2Rad);
                float sinCalc = Mathf.Sin(currAngle * Mathf.Deg2Rad);

                float newX = start.x * cosCalc - start.y * sinCalc;
                float newY = start.x * sinCalc + start.y * cosCalc;

                sectionCenterPoints.Add(new Vector2(newX, newY));
                currAngle += sectionWidth;
            }
        }

        /// <summary>
        /// Starts a pooled linear tween whose update callback hands progress p to SelectUpdate and
        /// whose finish returns it to the pool via SelectFinish.
        /// </summary>
        private void Select(Drawable[] items, float sx, float fx, float sy, float fy, float ss, float fs)
        {
            selecting = tweenPool.GetNextObject();
            tweenQueue.Enqueue(selecting);
            selecting.Init(
                (float p) => { SelectUpdate(items, sx, fx, sy, fy, ss, fs, p); },
                SimpleTween.EaseLinear,
                0f,
                1f,
                0.1f,
                false
                );
            selecting.OnFinish = SelectFinish;
        }
        /// <summary>
        /// Linear interpolation by percent: scaling from 1 to 1.025 at percent 0.5 gives 1.0125.
        /// Only GamepadSelectorWheelItem pieces move, while all pieces scale.
        /// </summary>
        private void SelectUpdate(Drawable[] items, float sx, float fx, float sy, float fy, float ss, float fs, float percent)
        {
            foreach (var item in items)
            {
                if(item is GamepadSelectorWheelItem)
                {
                    item.X = sx + (percent * (fx - sx));
                    item.Y = sy + (percent * (fy - sy));
                }
                item.ScaleX = item.ScaleY = ss + (percent * (fs - ss));
            }
        }
        /// <summary>
        /// Dequeues the oldest tween, which is the finishing one only while tweens finish in the
        /// order they started.
        /// </summary>
        private void SelectFinish()
        {
            tweenPool.ReturnObject(tweenQueue.Dequeue());
        }
        #endregion
    }
    /// <summary>
    /// Pooled container that hosts one entry's WheelItem and forwards activation to the entry.
    /// </summary>
    public class GamepadSelectorWheelItem : Drawable
    {
        Vector2[] arcPositions;
        private GamepadSelectorWheelDetails details;
        public GamepadSelectorWheelItem()
        {

        }

        public GamepadSelectorWheelDetails Details
        {
            get
            {
                return details;
            }
        }
        /// <summary>
        /// Stores the entry and parents its WheelItem under this item; Clear must run before the
        /// item is reused so the WheelItem is released.
        /// </summary>
        public void Init(Vector2 wheelOrigin, int wheelSegments, int wheelRadius, int maskLayer, GamepadSelectorWheelDetails details)
        {
            this.details = details;
            addChild(details.WheelItem);
        }
        public void SelectionChanged(bool wasSelected, Vector2 displacement)
        {
        }
        public void Clear()
        {
            details.WheelItem.RemoveFromParent();
        }
        /// <summary>
        /// Disabled entries, which the wheel draws greyscale, ignore activation.
        /// </summary>
        public void Activated(GamepadButton button)
        {
            if (details.Enabled)
            {
                details.Activate(button);
            }
        }

        /// <summary>
        /// Spreads count positions around origin in steps of radians / count / 2, mirrored to both
        /// sides. Odd counts keep one at origin, so count 3 gives origin, +increment and
        /// -increment. Even counts start half a step off center, so count 4 gives ±increment/2 and
        /// then ±1.5 increments.
        /// </summary>
        void SetAlternateIndicatorPositions(Vector2 origin, float radians, int count)
        {
            float increment = (radians / count / 2);
            arcPositions = new Vector2[count];
            if (count % 2 == 0)
            {
                arcPositions[0] = origin.RotatePoint(increment / 2);
                arcPositions[1] = origin.RotatePoint(-increment / 2);

                for (int i = 2; i < count - 1; i++)
                {
                    int index = 1 + (i - 1) / 2;

                    //rotate our center origin by the previously calculate angle to get our indicator location
                    arcPositions[i] = origin.RotatePoint((increment * (index)) + increment / 2);
                    arcPositions[i + 1] = origin.RotatePoint((-increment * index) - increment / 2);
                }
            }
            else
            {
                arcPositions[0] = origin;
                for (int i = 1; i < count - 1; i++)
                {
                    int index = 1 + (i - 1) / 2;

                    //rotate our center origin by the previously calculate angle to get our indicator location
                    arcPositions[i] = origin.RotatePoint(increment * index);
                    arcPositions[i + 1] = origin.RotatePoint(-increment * index);
                }
            }
        }
    }

    /// <summary>
    /// Value type: the wheel, its items and GetSelectedWedgeDetails each hold copies, so
    /// SetCallbacks must run on the value before it goes into the list passed to Init or Refresh;
    /// calling it on a list element changes only a temporary copy.
    /// </summary>
    public struct GamepadSelectorWheelDetails
    {
        //stylistic tracking
        public int ID;
        public bool Enabled;
        public bool IsDefaultItem;

        //display objects
        public Drawable CenterItem;
        public Drawable WheelItem;

        //callback functions
        private Action<int, GamepadButton> OnActivate;
        private Action<bool> OnSelectionChange;
        private Action<Vector2, float> OnLayoutComplete;

        public Color? HighlightColor;

        /// <summary>
        /// Callbacks start unset, since a struct constructor must assign every field.
        /// </summary>
        public GamepadSelectorWheelDetails(Drawable centerItem, Drawable wheelItem, int id, bool enabled, bool isDefaultItem = false, Color? highlightColor = null)
        {
            //base shape
            CenterItem = centerItem;

            //wheel segment
            WheelItem = wheelItem;

            //flag set up
            ID = id;
            Enabled = enabled;
            IsDefaultItem = isDefaultItem;
            HighlightColor = highlightColor;

            OnActivate = null;
            OnSelectionChange = null;
            OnLayoutComplete = null;
        }

        /// <summary>
        /// Replaces all three callbacks at once, so omitted arguments clear any earlier ones. The
        /// fields are private, so this is the only way to set them, and each wrapper below does
        /// nothing while its callback is unset.
        /// </summary>
        public void SetCallbacks(Action<int, GamepadButton> onActivate = null, Action<bool> onSelectionChange = null, Action<Vector2, float> onLayoutComplete = null)
        {
            OnActivate = onActivate;
            OnSelectionChange = onSelectionChange;
            OnLayoutComplete = onLayoutComplete;
        }

        /// <summary>
        /// Reports this entry's ID along with the pressed button.
        /// </summary>
        public void Activate(GamepadButton button)
        {
            if (OnActivate != null)
            {
                OnActivate(ID, button);
            }
        }
        public void SelectionChange(bool wasSelected)
        {
            if (OnSelectionChange != null)
            {
                OnSelectionChange(wasSelected);
            }
        }
        public void LayoutComplete(Vector2 dirToWedge, float wedgeThickness)
        {
            if (OnLayoutComplete != null)
            {
                OnLayoutComplete(dirToWedge, wedgeThickness);
            }
        }
    }
}
