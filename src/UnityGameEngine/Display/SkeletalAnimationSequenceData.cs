/*
 * Holds a named sequence's frame count and its pieces. Pieces are added one by one, and then
 * AllPiecesAdded sorts them into depth order.
 */
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Display
{
	public class SkeletalAnimationSequenceData
	{
		List<SkeletalAnimationPieceSequenceData> pieces = new List<SkeletalAnimationPieceSequenceData>();
		int length;
		string sequenceKey;

		public SkeletalAnimationSequenceData(string sequenceKey, int length)
		{
			this.sequenceKey = sequenceKey;
			this.length = length;
		}

		public int Length
		{
			get { return length; }
		}
		public string SequenceKey
		{
			get { return sequenceKey; }
		}
		public List<SkeletalAnimationPieceSequenceData> Pieces
		{
			get {return pieces;}
		}
		public void AddPiece(SkeletalAnimationPieceData piece, List<SkeletalAnimationFrameData> frames)
		{
			// A piece whose frame list has a different length from the sequence is dropped without
			// notice. This keeps every stored piece indexable for any frame below Length.
			if (frames.Count == Length)
			{
				Pieces.Add(new SkeletalAnimationPieceSequenceData(piece, frames));
			}
		}

		public void AllPiecesAdded()
		{
			// sort them by depth
			Pieces.Sort(delegate(SkeletalAnimationPieceSequenceData a, SkeletalAnimationPieceSequenceData b)
			{
				// Each piece is compared by its depth at its own first present frame, in ascending
				// order.
				return a.Frames[a.FirstFrame].Depth - b.Frames[b.FirstFrame].Depth;
			});
		}
	}
}
