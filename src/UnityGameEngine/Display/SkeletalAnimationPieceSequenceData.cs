/*
 * Pairs one animation piece with its per-frame data for a sequence. A null frame entry means the
 * piece is absent at that frame, and the constructor records the index of the first frame where it
 * is present.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class SkeletalAnimationPieceSequenceData
	{
		SkeletalAnimationPieceData piece;
		List<SkeletalAnimationFrameData> frames;
		protected int firstFrame;

		public SkeletalAnimationPieceSequenceData(SkeletalAnimationPieceData piece, List<SkeletalAnimationFrameData> frames)
		{
			this.piece = piece;
			this.frames = frames;

			// find the first actual frame
			for (int i = 0; i < frames.Count; i++)
			{
				if (frames[i] != null)
				{
					// If every entry is null, firstFrame stays 0.
					firstFrame = i;
					break;
				}
			}
		}
		public SkeletalAnimationPieceData Piece
		{
			get { return piece;}
		}
		public List<SkeletalAnimationFrameData> Frames
		{
			get { return frames;}
		}
		public int FirstFrame
		{
			get { return firstFrame; }
		}
	}
}
