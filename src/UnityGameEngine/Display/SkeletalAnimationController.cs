/*
 * Animates one owning Drawable by turning the pieces of the current sequence into child Drawables
 * and moving them frame by frame. Init supplies clip data. InitSequence then picks a sequence, by
 * index for Simple clips or by name for Avatar clips, and builds its pieces. SetFrame applies each
 * piece's transform for that frame and re-sorts the piece list by depth. Piece Drawables come from
 * a static pool and are cached per bitmap info, so switching sequences reuses them, and their
 * InUse flags reset whenever a sequence is cleared. Named replacement bitmaps can override avatar
 * pieces, which rebuilds the current sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{

    public class SkeletalAnimationController
    {
        /// <summary>
        /// Static, so the pooled Drawables are shared by every controller. EmptyCache hands pieces
        /// back here.
        /// </summary>
        private static ObjectPool<Drawable> piecesPool = new ObjectPool<Drawable>();

        private readonly Drawable owner;
        private bool flipX;
        private SkeletalAnimationClipData data;
        private SkeletalAnimationSequenceData currentSequence;
        private bool active;

        /// <summary>
        /// Raised by Init and Clear. After a replacement rebuild it is raised only when the number
        /// of built pieces actually changed.
        /// </summary>
        public Action OnNumPiecesChanged;

        /// <summary>
        /// Do not call this unless you plan to refresh sort (Atlasser.UpdateSort)
        /// Indexer functions will alert that they need sorting.
        /// </summary>
        public Action OnSortUpdateNeeded;

        public SkeletalAnimationController(Drawable owner)
        {
            this.owner = owner;
        }

        public Drawable Owner { get { return owner; } }
        /// <summary>
        /// Setting the same value does nothing. On a change, every cached static piece is mirrored
        /// in place, not just those in use, so cached Drawables reused later already match the new
        /// flip. Pieces with their own skeletal animation are skipped here and mirrored by
        /// UpdatePieces through a negative ScaleX instead.
        /// </summary>
        public bool FlipX
        {
            get { return flipX; }
            set
            {
                if (flipX != value)
                {
                    flipX = value;
                    // we should update **all** the pieces
                    foreach (var cached in cachedPieces.Values)
                    {
                        foreach (var cachedPiece in cached)
                        {
                            Drawable p = cachedPiece.Piece;
                            if (!p.HasSkelAnim)
                            {
                                // this is just a static image, we need to update the vertices and UV's and rotation
                                var verts = p.GetSprite().GetVertices();
                                var uvs = p.GetSprite().GetUVs();
                                var tris = p.GetSprite().GetTriIndices();

                                float lU = 0;
                                float rU = 0;

                                for (int u = 0; u < uvs.Length; u++)
                                {
                                    if (u == 0 || uvs[u].x < lU)
                                        lU = uvs[u].x;
                                    if (u == 0 || uvs[u].x > rU)
                                        rU = uvs[u].x;
                                }
                                // swap the sides of the verts
                                for (int v = 0; v < verts.Length; v++)
                                {
                                    var vert = verts[v];

                                    var u = uvs[v];
                                    // Only the vertex x is negated. The UVs go back unchanged, so
                                    // the texture follows the mirrored geometry.
                                    verts[v] = new Vector3(-vert.x, vert.y, vert.z);
                                }
                                // flip the tris
                                for (int t = 0; t < tris.Length; t += 3)
                                {
                                    // swap the last 2 idx
                                    var tmp = tris[t + 1];
                                    // Mirroring reverses each triangle's winding, and swapping its
                                    // last two indices restores the original winding.
                                    tris[t + 1] = tris[t + 2];
                                    tris[t + 2] = tmp;
                                }

                                // and then update the display
                                p.GetSprite().SetVerticesUVsTris(verts, uvs, tris);
                            }
                        }
                    }

                    // update the position of the pieces
                    if (currentSequence != null)
                    {
                        // Re-applies the current frame so rotation, scale and position pick up the
                        // new flip.
                        UpdatePieces();
                    }
                }
            }
        }

        public SkeletalAnimationSequenceData CurrentSequence
        {
            get { return currentSequence; }
        }

        public int NumSequences
        {
            get { return data == null ? 0 : data.SequenceCount; }
        }

        public int GetSequenceLength(int s)
        {
            if (data == null || data.Type != SkeletalAnimationClipData.ClipType.Simple)
                return 0;
            // The index is clamped. For example, with 3 sequences, s = 7 reads sequence 2 and s =
            // -1 reads sequence 0.
            s = Math.Max(0, Math.Min(data.Sequences.Count - 1, s));
            return data.Sequences[s].Length;
        }

        public int GetSequenceLength(string name)
        {
            if (data == null || data.Type != SkeletalAnimationClipData.ClipType.Avatar)
                return 0;

            // Only Avatar clips are searched, and an unknown name gives 0.
            var seq = data.GetSequence(name);
            if (seq == null)
                return 0;
            return seq.Length;
        }

        /// <summary>
        /// Active Drawables, in back-to-front draw order after UpdatePieces. The two maps below
        /// link each active Drawable to its piece sequence data and back, and GeneratePieces
        /// rebuilds all three together.
        /// </summary>
        private readonly List<Drawable> pieces = new List<Drawable>();
        private readonly Dictionary<Drawable, SkeletalAnimationPieceSequenceData> pieceByDrawable = new Dictionary<Drawable, SkeletalAnimationPieceSequenceData>();
        private readonly Dictionary<SkeletalAnimationPieceSequenceData, Drawable> drawableByPiece = new Dictionary<SkeletalAnimationPieceSequenceData, Drawable>();
        public List<Drawable> Pieces { get { return pieces; } }
        public bool Active { get { return active; } }

        /// <summary>
        /// These remember what is currently built, so repeated InitSequence or SetFrame calls with
        /// the same value do nothing. Null and -1 mean nothing is built.
        /// </summary>
        protected string lastNamedSequence;
        protected int lastSequence = -1;
        protected int lastFrame = -1;
        /// <summary>
        /// One list per bitmap info object. A list can hold several Drawables when pieces in a
        /// sequence share the same bitmap. PieceBitmapInfo has no equality override, so keys match
        /// by reference.
        /// </summary>
        private readonly Dictionary<PieceBitmapInfo, List<CachedPiece>> cachedPieces = new Dictionary<PieceBitmapInfo, List<CachedPiece>>();
        /// <summary>
        /// Groups a piece list with its two lookup maps.
        /// </summary>
        struct CachedSequenceInfo
        {
            public readonly List<Drawable> Pieces;
            public readonly Dictionary<Drawable, SkeletalAnimationPieceSequenceData> PieceByDrawable;
            public readonly Dictionary<SkeletalAnimationPieceSequenceData, Drawable> DrawableByPiece;

            public CachedSequenceInfo(List<Drawable> pieces, Dictionary<Drawable, SkeletalAnimationPieceSequenceData> pieceByDrawable, Dictionary<SkeletalAnimationPieceSequenceData, Drawable> drawableByPiece)
            {
                Pieces = pieces;
                PieceByDrawable = pieceByDrawable;
                DrawableByPiece = drawableByPiece;
            }
        }

        /// <summary>
        /// InUse marks a cached Drawable as claimed by the current sequence. ClearCacheInUse resets
        /// the flag without removing the Drawable.
        /// </summary>
        class CachedPiece
        {
            public Drawable Piece;
            public bool InUse;
        }

        /// <summary>
        /// Number of consecutive global order slots the pieces need. A Simple clip reports
        /// MaxPieces over all sequences, so the range stays fixed across sequence switches. An
        /// Avatar clip sums over the currently built pieces: a nested animation counts its own
        /// range and any other piece counts 1. For example, two static pieces plus a nested
        /// animation needing 5 give 7. With no data, or no AnimationSetPieces for an Avatar clip,
        /// it is 0.
        /// </summary>
        public int RequiredGlobalOrderRange
        {
            get
            {
                if (data != null)
                {
                    if (data.Type == SkeletalAnimationClipData.ClipType.Simple)
                        return data.MaxPieces;
                    if (data.Type == SkeletalAnimationClipData.ClipType.Avatar && owner.Graphic.AnimationSetPieces != null)
                    {
                        return drawableByPiece.Sum(kvp => kvp.Value.HasSkelAnim ? kvp.Value.GetSkelAnim().RequiredGlobalOrderRange : 1);
                    }
                }
                return 0;
            }
        }

        public void Init(SkeletalAnimationClipData data)
        {
            // ClearSequence runs before EmptyCache, so the old pieces are detached from the owner
            // before their Drawables go back to the pool.
            this.data = data;

            active = true;
            // Drop the current sequence so the next InitSequence rebuilds from the new data.
            ClearSequence();
            // EmptyCache() so that we don't reuse any old sprites (if data changed!)
            EmptyCache();
            pieces.Clear();
            if (OnNumPiecesChanged != null)
                OnNumPiecesChanged();
        }

        /// <summary>
        /// Returns every cached Drawable to the shared pool, whether in use or not, and forgets the
        /// cache. Init and Clear call ClearSequence first, so these Drawables are no longer
        /// children of the owner.
        /// </summary>
        private void EmptyCache()
        {
            foreach (var kvp in cachedPieces)
            {
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    piecesPool.ReturnObject(kvp.Value[i].Piece);
                }
            }
            cachedPieces.Clear();
        }
        /// <summary>
        /// Adds a gameobject for every sequenceData
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="frame"></param>
        public void InitSequence(int sequence, int frame = 0)
        {
            // An index outside the list, or the index already built, is ignored. A sequence chosen
            // by name sets lastSequence to -1, so switching back to any index rebuilds.
            if (data == null)
                return;
            // only setup if different
            if (sequence < 0 || sequence >= data.Sequences.Count || sequence == lastSequence)
                return;

            ClearSequence();

            // we need to generate the new sequence's pieces!
            currentSequence = data.Sequences[sequence];
            lastSequence = sequence;
            lastNamedSequence = null;

            InitSequenceInternal(frame);
        }

        /// <summary>
        /// Returns true without rebuilding when the name is already current. Returns false when
        /// there is no data or the name is unknown, and in that case the current sequence is left
        /// intact.
        /// </summary>
        public bool InitSequence(string sequenceName, int frame = 0)
        {
            if (data == null)
                return false;

            // only setup if different
            if (sequenceName == lastNamedSequence)
                return true;

            var seq = data.GetSequence(sequenceName);
            if (seq == null)
                return false;

            ClearSequence();

            // we need to generate the new sequence's pieces!
            currentSequence = seq;
            lastSequence = -1;
            lastNamedSequence = sequenceName;

            InitSequenceInternal(frame);

            return true;
        }

        private void InitSequenceInternal(int frame)
        {
            // Pieces must exist in drawableByPiece before SetFrame can position them.
            // ClearSequence has set lastFrame to -1, so SetFrame applies any frame of 0 or more.
            GeneratePieces();

            SetFrame(frame);
            
        }


        public void SetFrame(int frame)
        {
            if (currentSequence == null)
                return;
            // The check runs before clamping. For example, with 10 frames, SetFrame(15) stores 9,
            // and calling SetFrame(15) again runs UpdatePieces again because 15 differs from 9.
            if (frame == lastFrame)
                return;

            frame = Math.Max(0, Math.Min(currentSequence.Length - 1, frame));
            lastFrame = frame;
            UpdatePieces();
        }

        /// <summary>
        /// Makes two passes over the pieces. The first sets each piece's visibility and transform
        /// for lastFrame. The second re-sorts pieces by frame depth, and OnSortUpdateNeeded is
        /// raised if anything moved.
        /// </summary>
        private void UpdatePieces()
        {

            bool needsSortUpdate = false;

            for (int i = 0; i < currentSequence.Pieces.Count; i++)
            {
                var pieceSeq = currentSequence.Pieces[i];

                // Pieces whose bitmap was null or Empty got no Drawable in CreatePiece, so they
                // have nothing to move.
                if (!drawableByPiece.ContainsKey(pieceSeq))
                    continue;

                var piece = drawableByPiece[currentSequence.Pieces[i]];

                // get this frame's data
                var frameData = pieceSeq.Frames[lastFrame];
                // A null frame means the piece is absent on this frame. It is hidden rather than
                // removed, so it keeps its Drawable and its list slot.
                if (frameData == null)
                {
                    if (piece.Visible)
                        piece.Visible = false;
                    continue;
                }

                if (!piece.Visible)
                    piece.Visible = true;

                // Converts rotation from radians to negated degrees; for example, π/2 becomes -90.
                // When exactly one scale is negative, the piece is mirrored on one axis, so the
                // sign flips once more.
                float angle = (float)frameData.Rotation * -180 / Mathf.PI;

                bool sX = frameData.ScaleX < 0;
                bool sY = frameData.ScaleY < 0;
                if (sX != sY) angle *= -1;

                // The first branch uses the exported values as they are. The second mirrors a
                // nested animation through negative ScaleX and X. The third handles a static image
                // whose geometry is already mirrored by FlipX or MakePieceDrawable, so only
                // rotation and X position are negated and the scale is kept.
                if (!flipX)
                {
                    // base angle depends on scaling and is negated
                    piece.Rotation = angle;
                    // match what we export
                    piece.ScaleX = (float)frameData.ScaleX;
                    piece.ScaleY = (float)frameData.ScaleY;

                    piece.SetXYUnrounded((float)frameData.X, (float)frameData.Y);
                }
                else if (piece.HasSkelAnim)
                {
                    // don't need to flip the angle
                    piece.Rotation = -angle;
                    // skel anim mirrors by -X and not -Y
                    piece.ScaleX = (float)-frameData.ScaleX;
                    piece.ScaleY = (float)frameData.ScaleY;

                    piece.SetXYUnrounded((float)-frameData.X, (float)frameData.Y);
                }
                else
                {
                    // regular, static image will not match X on the UV's
                    // so we need to manually scale it
                    piece.Rotation = -angle;
                    piece.ScaleX = (float)frameData.ScaleX;
                    piece.ScaleY = (float)frameData.ScaleY;

                    piece.SetXYUnrounded((float)-frameData.X, (float)frameData.Y);
                }


                piece.MatchToSprite(true);
            }

            // the middle parts - but skip 0 - do not need to check it
            for (int i = 1; i < pieces.Count; i++)
            {
                var drawable = pieces[i];
                var pieceSequence = pieceByDrawable[drawable];

                // grab the frame data
                var frameData = pieceSequence.Frames[lastFrame];
                if (frameData == null)
                    continue;
                bool hasSwapped = false;
                // check against all lesser indices
                var depth = frameData.Depth;
                int swapWith = i;
                bool hitSwap = false;
                for (int j = i - 1; j >= 0; j--)
                {
                    var other = pieces[j];
                    var otherPieceSequence = pieceByDrawable[other];

                    // grab the frame data
                    var otherFrameData = otherPieceSequence.Frames[lastFrame];
                    if (otherFrameData == null)
                        continue;

                    var otherDepth = otherFrameData.Depth;

                    // The test is strictly less than, so equal depths keep their current relative
                    // order.
                    if (depth < otherDepth)
                    {
                        // we're out of order!
                        needsSortUpdate = true;
                        // mark so we stop at the end
                        hasSwapped = true;
                        // set the other piece to our destination slot
                        pieces[swapWith] = other;
                    }
                    else
                    {
                        // we have hit the swap point so lets actually swap!
                        if (hasSwapped)
                        {
                            hitSwap = true;
                            pieces[swapWith] = drawable;
                        }

                        break;
                    }
                    // otherwise we keep iterating
                    // (the destination will move along too)
                    swapWith = j;
                }
                // handle case when we reached the end!
                if (!hitSwap && hasSwapped)
                {
                    pieces[swapWith] = drawable;
                }
            }

            // Raised only when a piece actually moved. The handler is expected to refresh the
            // sort, as the callback's own note warns.
            if (needsSortUpdate && OnSortUpdateNeeded != null)
                OnSortUpdateNeeded();

            // pieces are sorted back->front

        }

        public bool UsingAnimation { get { return usingAnimation; } }

        /// <summary>
        /// Set when any built piece has its own skeletal animation, and reset by ClearSequence.
        /// </summary>
        private bool usingAnimation;
        /// <summary>
        /// Advances only pieces with their own skeletal animation. Static pieces move only through
        /// SetFrame.
        /// </summary>
        public void UpdateAnimatedPieces(float timeElapsed)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].HasSkelAnim)
                {
                    pieces[i].DrawableUpdateInternal(timeElapsed);
                }
            }
        }


        /// <summary>
        /// Iterates the current sequence and adds pieces to the Pieces
        /// </summary>
        protected void GeneratePieces()
        {
            // transform all the bitmaps to vertices/uvs
            pieces.Clear();
            pieceByDrawable.Clear();
            drawableByPiece.Clear();

            for (int i = 0; i < currentSequence.Pieces.Count; i++)
            {
                var piece = currentSequence.Pieces[i];
                var bitmapInfo = piece.Piece.GetBitmapInfo(this);
                // gets replaced?
                if (piece.Piece is SkeletalAnimationPieceDataAvatar &&
                    allCurrentReplacements.ContainsKey(((SkeletalAnimationPieceDataAvatar)piece.Piece).Key))
                {
                    bitmapInfo = allCurrentReplacements[((SkeletalAnimationPieceDataAvatar)piece.Piece).Key];
                }
                var drawable = CreatePiece(piece, bitmapInfo);
                if (drawable != null)
                {
                    // Renames avatar pieces after their key, overwriting the generic name
                    // CreatePiece gave them.
                    if (piece.Piece is SkeletalAnimationPieceDataAvatar)
                        drawable.SetGameObjectName(((SkeletalAnimationPieceDataAvatar)piece.Piece).Key);
                }
            }

            foreach (var d in pieces)
            {
                SetupChildDrawable(d);
            }
        }

        /// <summary>
        /// Attaches the piece under the owner. A nested animation is started from frame 0 going
        /// forwards.
        /// </summary>
        void SetupChildDrawable(Drawable d)
        {
            owner.UpdateChildRelationship(d);
            if (d.HasSkelAnim)
            {
                usingAnimation = true;
                d.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }
        }

        /// <summary>
        /// Reuses the first unused cached Drawable built for the same bitmap info object. Otherwise
        /// it takes a new one from the pool and builds its geometry once. Reused Drawables are not
        /// rebuilt, which is why FlipX mirrors every cached static piece in place.
        /// </summary>
        private Drawable CreatePiece(SkeletalAnimationPieceSequenceData pieceSeq,
            PieceBitmapInfo bitmapInfo)
        {
            // EmptyPiece or null
            if (bitmapInfo == null || bitmapInfo.Type == PieceBitmapInfo.PieceType.Empty)
                return null;

            Drawable newPiece = null;
            if (!cachedPieces.ContainsKey(bitmapInfo))
                cachedPieces[bitmapInfo] = new List<CachedPiece>();
            foreach (var cachedPiece in cachedPieces[bitmapInfo])
            {
                if (cachedPiece.InUse)
                    continue;

                newPiece = cachedPiece.Piece;
                cachedPiece.InUse = true;
                break;
            }

            if (newPiece == null)
            {
                newPiece = piecesPool.GetNextObject();

                MakePieceDrawable(newPiece, pieceSeq, bitmapInfo);

                cachedPieces[bitmapInfo].Add(new CachedPiece()
                {
                    Piece = newPiece,
                    InUse = true
                });
            }

            // associate it with the sequence
            pieceByDrawable[newPiece] = pieceSeq;
            drawableByPiece[pieceSeq] = newPiece;

            newPiece.SetGameObjectName("Skeletal Piece");
            pieces.Add(newPiece);

            return newPiece;
        }

        /// <summary>
        /// A flipped static box starts at Center.x - Width instead of -Center.x. For example, width
        /// 40 and center x 10 give a box spanning -30..10 instead of -10..30, its mirror about 0.
        /// The UV rect starts at its right edge with a negative width, so the texture mirrors too.
        /// Empty has no case, but CreatePiece never passes it.
        /// </summary>
        private void MakePieceDrawable(Drawable d, SkeletalAnimationPieceSequenceData pieceSeq, PieceBitmapInfo bitmapInfo)
        {
            d.ClearSprite();

            switch (bitmapInfo.Type)
            {
                case PieceBitmapInfo.PieceType.Animated:
                    d.LoadSkeletalAnimation(bitmapInfo.AnimatedData, 0);
                    break;
                case PieceBitmapInfo.PieceType.Static:
                    if (flipX)
                    {
                        // swap the local verts
                        var box = new Rect(-bitmapInfo.Width + bitmapInfo.Center.x, -bitmapInfo.Center.y,
                            bitmapInfo.Width, bitmapInfo.Height);

                        // and the UV horizontally (negative width)
                        d.GetSprite().SetSimpleBox(box, bitmapInfo.TextureID,
                            new Rect(bitmapInfo.UV.x + bitmapInfo.UV.width, bitmapInfo.UV.y,
                                -bitmapInfo.UV.width, bitmapInfo.UV.height));
                    }
                    else
                    {

                        // set the local box (using the center offset)
                        var box = new Rect(-bitmapInfo.Center.x, -bitmapInfo.Center.y,
                            bitmapInfo.Width, bitmapInfo.Height);

                        // easy
                        d.GetSprite().SetSimpleBox(box, bitmapInfo.TextureID, bitmapInfo.UV);
                    }
                    break;
            }
            
        }

        /// <summary>
        /// Maps an avatar piece key to the bitmap info used in place of its own. Init and Clear
        /// leave these entries in place, so they carry over to later sequences.
        /// </summary>
        private readonly Dictionary<string, PieceBitmapInfo> allCurrentReplacements =
            new Dictionary<string, PieceBitmapInfo>();

        /// <summary>
        /// Null for no key
        /// </summary>
        /// <param name="pieceName"></param>
        /// <returns></returns>
        public PieceBitmapInfo GetCurrentReplacement(string pieceName)
        {
            // Null when no replacement is set for that key.
            return allCurrentReplacements.ContainsKey(pieceName) ? allCurrentReplacements[pieceName] : null;
        }

        public void ReplaceIndexedPieces(IEnumerable<KeyValuePair<string, PieceBitmapInfo>> newPieces)
        {
            // Adds to the existing replacements, while SetIndexedPieces discards the old set
            // first. Both rebuild the current sequence.
            allCurrentReplacements.AddRange(newPieces);
            UpdateSequencePieces();
        }

        public void SetIndexedPieces(IEnumerable<KeyValuePair<string, PieceBitmapInfo>> newPieces)
        {
            allCurrentReplacements.Clear();
            allCurrentReplacements.AddRange(newPieces);
            UpdateSequencePieces();
        }

        public void ReplaceIndexedPiece(string pieceName, PieceBitmapInfo piece)
        {
            allCurrentReplacements[pieceName] = piece; // ContainsKey or not, set results in being updated
            UpdateSequencePieces();
        }

        public void RemoveReplacedPieces(IEnumerable<string> pieceKeys)
        {
            allCurrentReplacements.RemoveRange(pieceKeys);
            UpdateSequencePieces();
        }

        public void RemoveReplacedPieces()
        {
            allCurrentReplacements.Clear();
            UpdateSequencePieces();
        }

        /// <summary>
        /// Does nothing without a current sequence, but the replacements stay stored and the next
        /// GeneratePieces applies them. The rebuild detaches the old pieces and frees the cached
        /// Drawables for reuse. UpdatePieces is then called directly, because SetFrame would skip
        /// the unchanged lastFrame.
        /// </summary>
        private void UpdateSequencePieces()
        {
            if (currentSequence == null)
                return;

            var prevNumPieces = pieces.Count;
            // remove old pieces
            foreach (var p in pieces)
                owner.ClearChildRelationship(p);

            // Clear the cached used/unused state
            ClearCacheInUse();
            // generate pieces again
            GeneratePieces();
            // and update this frame
            UpdatePieces();

            if (pieces.Count != prevNumPieces && OnNumPiecesChanged != null)
                OnNumPiecesChanged();
        }

        /// <summary>
        /// Resets the tracking state so the next InitSequence rebuilds. Drawables stay in the cache
        /// with InUse cleared, ready to be reused by the next sequence.
        /// </summary>
        protected void ClearSequence()
        {
            usingAnimation = false;
            lastNamedSequence = null;
            lastSequence = -1;
            lastFrame = -1;
            currentSequence = null;

            // clear the pieces
            foreach (var p in pieces)
                owner.ClearChildRelationship(p);
            ClearCacheInUse();
        }

        private void ClearCacheInUse()
        {
            foreach (var kvp in cachedPieces)
            {
                foreach (var cachedPiece in kvp.Value)
                {
                    cachedPiece.InUse = false;
                }
            }
        }

        /// <summary>
        /// Notifies listeners, deactivates, detaches the pieces and returns every cached Drawable
        /// to the pool. Replacements are kept.
        /// </summary>
        public void Clear()
        {
            if (OnNumPiecesChanged != null)
                OnNumPiecesChanged();
            active = false;
            ClearSequence();
            data = null;
            EmptyCache();
            pieces.Clear();
        }

        /// <summary>
        /// Walks pieces from back to front, keeping in newZStart a count of slots consumed, and
        /// returns that count. Static pieces take zStart minus the count, so values descend; for
        /// example, three static pieces with zStart 100 get 100, 99 and 98 and return 3. A nested
        /// animation lets its own pieces start at zStart minus the count, and the count grows by
        /// its range.
        /// </summary>
        public int AssignGlobalOrderValues(int zStart)
        {
            var newZStart = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                if (p.HasSkelAnim)
                {
                    // give this drawable the zStart!
                    p.SetGlobalOrder(zStart);
                    // and let the animation internally assign
                    p.GetSkelAnim().AssignGlobalOrderValues(zStart - newZStart);
                    // and increment
                    newZStart += p.GetSkelAnim().RequiredGlobalOrderRange;
                }
                else
                {
                    p.SetGlobalOrder(zStart - newZStart);
                    // fix z for the static image
                    var t = p.GetSprite().gameObject.transform;
                    var lp = t.localPosition;
                    // After a new global order is set, the static sprite's local z is refreshed
                    // from the Drawable.
                    lp.z = p.GetLocalZValue();
                    t.localPosition = lp;
                    newZStart++; // 1 is used
                }
            }
            return newZStart;
        }

        /// <summary>
        /// Union of the visible pieces' bounds, each transformed by its sprite's local transform.
        /// Pieces with zero or negative width or height are left out.
        /// </summary>
        public Rect GetBounds()
        {
            Rect container = new Rect();

            foreach (var p in pieces)
            {
                if (!p.Visible)
                    continue; // don't count hidden things
                var m = Utils.MatrixFromLocalTransform(p.GetSprite().transform);
                var pieceBounds = p.GetBounds();
                if (pieceBounds.width > 0 && pieceBounds.height > 0)
                {
                    pieceBounds = Utils.TransformRect(pieceBounds, m);
                    container = Utils.MergeRect(container, pieceBounds);
                }
            }

            return container;
        }
        /// <summary>
        /// Like GetBounds, but the caller's matrix is combined with each piece's local transform
        /// and the piece computes its own child bounds. There is no size filter.
        /// </summary>
        public Rect ChildBoundsRect(Matrix4x4 m)
        {
            Rect container = new Rect();

            foreach (var p in pieces)
            {
                if (!p.Visible)
                    continue; // don't count hidden things
                Matrix4x4 pieceMatrix = m * Utils.MatrixFromLocalTransform(p.GetSprite().transform);

                container = Utils.MergeRect(container, p.ChildBoundsRect(pieceMatrix));
            }

            return container;
        }
        public Drawable GetTopDrawableUnderCoord(int x, int y)
        {
            // go backwards (front->back)
            for (var i = pieces.Count - 1; i >= 0; i--)
            {
                var hit = pieces[i].GetTopDrawableUnderCoord(x, y);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Re-propagates each inherited property from the owner down to every piece, then re-syncs
        /// the sprite.
        /// </summary>
        public void UpdateInheritableProperties()
        {
            // we do this to fix flipping
            // fixes an issue where we updated the Pieces
            // before we receive our flip X
            if (owner != null)
            {
                foreach (var p in pieces)
                {
                    // update all parents
                    p.GetAlphaProperty().RedoSubtree(owner);
                    p.GetTintProperty().RedoSubtree(owner);
                    p.GetMaskedProperty().RedoSubtree(owner);
                    p.GetMaskProperty().RedoSubtree(owner);
                    p.GetAdditiveProperty().RedoSubtree(owner);
                    p.GetGreyscaleProperty().RedoSubtree(owner);
                    p.GetLayerProperty().RedoSubtree(owner);
                    
                    p.MatchToSprite(true);
                }
            }
        }
    }
}
