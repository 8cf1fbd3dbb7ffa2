/*
 * Stores an animation clip's sequences in one of two modes, fixed at construction. Simple clips
 * keep an ordered list of sequences reached by index, and Avatar clips keep sequences keyed by
 * name. Each mutator and query checks the mode first and, for the other mode, does nothing or
 * returns an empty or zero result, so a sequence passed to the wrong AddSequence overload is
 * silently dropped. For Simple clips it also tracks the largest piece count seen, and can shift or
 * gather the texture IDs of the pieces in every sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{

    public class SkeletalAnimationClipData
    {
        /// <summary>
        /// Largest Pieces.Count among sequences added through the Simple overload. It only grows,
        /// and stays 0 for Avatar clips. The controller reports it as the global order range a
        /// Simple clip needs, so it covers the biggest sequence, not just the current one.
        /// </summary>
        private int maxPieces;
        private readonly List<SkeletalAnimationSequenceData> sequences = new List<SkeletalAnimationSequenceData>();
        private readonly Dictionary<string, SkeletalAnimationSequenceData> namedSequences = new Dictionary<string, SkeletalAnimationSequenceData>();

        private readonly ClipType type;

        public SkeletalAnimationClipData(ClipType type)
        {
            this.type = type;
        }

        public int MaxPieces { get { return maxPieces; } }
        public ClipType Type { get { return type; } }

        public List<SkeletalAnimationSequenceData> Sequences { get { return sequences; } }

        /// <summary>
        /// Only namedSequences is searched, so a Simple clip, which never fills it, always gets
        /// null here. An unknown name also gives null rather than throwing.
        /// </summary>
        public SkeletalAnimationSequenceData GetSequence(string name)
        {
            return namedSequences.ContainsKey(name) ? namedSequences[name] : null;
        }

        /// <summary>
        /// Counts whichever collection the clip's mode fills. For example, a Simple clip with 3
        /// listed sequences reports 3 even if no names exist.
        /// </summary>
        public int SequenceCount
        {
            get
            {
                if (type == ClipType.Simple)
                    return sequences.Count;
                if (type == ClipType.Avatar)
                    return namedSequences.Count;
                return 0;
            }
        }

        public void AddSequence(SkeletalAnimationSequenceData sequence)
        {
            if (type != ClipType.Simple)
                return;
            if (sequence.Pieces.Count > maxPieces)
                maxPieces = sequence.Pieces.Count;
            sequences.Add(sequence);
        }

        public void AddSequence(string name, SkeletalAnimationSequenceData sequence)
        {
            // The first sequence added under a name is kept, and later ones with the same name are
            // ignored rather than replacing it.
            if (type != ClipType.Avatar || namedSequences.ContainsKey(name))
                return;
            namedSequences.Add(name, sequence);
        }

        /// <summary>
        /// Only Simple clips are shifted. Each piece of every sequence receives the same offset, so
        /// the call should run once per offset change.
        /// </summary>
        public void AddTextureIDOffset(int offset)
        {
            if (type != ClipType.Simple)
                return;

            foreach (var s in sequences)
                foreach (var p in s.Pieces)
                    p.Piece.AddTextureIDOffset(offset);
        }

        public List<int> GetAllTextureIDs()
        {
            if (type != ClipType.Simple)
                return new List<int>();

            // A set, so an ID used by many pieces is reported once. The returned list follows the
            // set's order, not the order of the pieces.
            var result = new HashSet<int>();
            foreach (var s in sequences)
            {
                foreach (var p in s.Pieces)
                {
                    // Bitmap info is fetched without a controller, and pieces that return null are
                    // skipped.
                    var bitmapInfo = p.Piece.GetBitmapInfo(null);
                    if (bitmapInfo == null)
                        continue;

                    switch (bitmapInfo.Type)
                    {
                        case PieceBitmapInfo.PieceType.Animated:
                            // An animated piece contributes every ID from its nested clip, so
                            // nesting is followed recursively. Empty pieces fall through the
                            // switch and add nothing.
                            result.AddRange(bitmapInfo.AnimatedData.GetAllTextureIDs());
                            break;
                        case PieceBitmapInfo.PieceType.Static:
                            result.Add(bitmapInfo.TextureID);
                            break;
                    }
                }
            }

            return result.ToList();
        }

        public List<Texture2D> GetAllTextures()
        {
            // Each distinct ID is resolved through the shared texture manager, in the same order
            // GetAllTextureIDs returns.
            return GetAllTextureIDs().Select(id => GraphicFactory.Instance.TextureManager.GetTextureByID(id)).ToList();
        }

        public enum ClipType
        {
            Simple,
            Avatar
        }
    }

}
