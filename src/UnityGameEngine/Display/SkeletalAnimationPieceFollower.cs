/*
 * Keeps a drawable lined up with one piece of another drawable's skeletal animation. A PieceFinder
 * picks the piece to track in the target's current sequence. Init registers a post-frame callback,
 * and each post-frame the follower checks the target's frame and sequence. Only when one of them
 * changed, or on a forced update after the target loads, it copies that piece's frame position,
 * scale and rotation into its own transform. Clear must be called to remove both the load handler
 * and the post-frame callback.
 */
using System;
using UnityEngine;

namespace UnityGameEngine.Display
{
	public abstract class PieceFinder
	{
		public abstract SkeletalAnimationPieceSequenceData FindPiece(SkeletalAnimationController skel, int frame);
	}

	public class FindBySize : PieceFinder
	{
		int width;
		int height;
		public FindBySize(int width, int height)
		{
			this.width = width;
			this.height = height;

		}
		public override SkeletalAnimationPieceSequenceData FindPiece(SkeletalAnimationController skel, int frame)
		{
			SkeletalAnimationPieceSequenceData best = null;
			int? bestScore = null;

			foreach (var piece in skel.CurrentSequence.Pieces)
			{
				// Pieces absent at this frame, or without bitmap info (an avatar piece whose owner
				// graphic or key is missing), are skipped; frame must be below the sequence length
				// or the index throws.
				if (piece.Piece == null || piece.Frames[frame] == null)
				{
					continue;
				}

				var info = piece.Piece.GetBitmapInfo(skel);
				if (info == null)
				{
					continue;
				}

				// The score is the Manhattan distance between the two sizes. A 60x40 piece against
				// a wanted 64x32 scores 4+8=12. The lowest score wins, and a tie keeps the earlier
				// piece because the comparison is strict. If no piece qualifies, the result is
				// null.
				int score = Math.Abs(info.Width - width) + Math.Abs(info.Height - height);

				if (!bestScore.HasValue || score < bestScore.Value)
				{
					best = piece;
					bestScore = score;
				}
			}
			return best;
		}
	}

	public class SkeletalAnimationPieceFollower : Drawable
	{
		Drawable target;
		PieceFinder finder;
		int lastFrame = -1;
		int lastSeq = -1;

		public SkeletalAnimationPieceFollower() : base()
		{
		}
		public void Init(Drawable target, PieceFinder finder)
		{
			this.target = target;
			this.finder = finder;

			lastFrame = -1;
			lastSeq = -1;
			if (target.Loaded)
			{
				UpdatePiece(true);
			}
			else
			{
				target.OnGraphicLoaded += TargetLoaded;
			}

			UnityGameEngine.Core.EnterFrameManager.Instance.AddPostFrame(this, PostFrameUpdate);
		}

		void TargetLoaded(Drawable d)
		{
			d.OnGraphicLoaded -= TargetLoaded;
			UpdatePiece(true);
		}
		void UpdatePiece(bool force)
		{
			// Returning here leaves lastFrame and lastSeq unchanged. Once the follower is
			// attached, the next post-frame update still sees a change from -1 and positions it.
			if (target == null || parent == null || !AttachedToRoot)
			{
				return;
			}

			int frame = target.CurrentFrame;
			int seq = target.GetSequence();
			if (force || frame != lastFrame || seq != lastSeq)
			{
				if (target.Loaded)
				{
					var skel = target.GetSkelAnim();
					if (skel != null)
					{
						if (skel.CurrentSequence != null)
						{
							var seqData = finder.FindPiece(skel, frame);

							if (seqData != null)
							{
								var pos = seqData.Frames[frame];

								// The frame's position is local to the target, so it goes through
								// global space into the parent's space before it becomes this
								// drawable's position.
								var vd = parent.GlobalToLocal(target.LocalToGlobal(new Utilities.VectorD(pos.X, pos.Y)));
								SetXYUnrounded((float)vd.x, (float)vd.y);
								ScaleX = (float)pos.ScaleX;
								ScaleY = (float)pos.ScaleY;
								// Frame rotation is in radians with the opposite sense to
								// Rotation. Multiplying by -180/π turns π/2 into -90 degrees.
								Rotation =(float) pos.Rotation * -180 / (float)Math.PI;
							}
						}
					}
				}
				// These are recorded even when the target isn't loaded or no piece was found, so
				// that frame isn't looked at again until it changes or an update is forced.
				lastFrame = frame;
				lastSeq = seq;
			}
		}
		void PostFrameUpdate(float timeElapsed)
		{
			if (HasParent && target != null && AttachedToRoot)
			{
				UpdatePiece(false);
				ManualAnimationUpdate();
			}
		}
		public void Clear()
		{
			if (target != null)
			{
				target.OnGraphicLoaded -= TargetLoaded;
			}
			target = null;
			finder = null;
			UnityGameEngine.Core.EnterFrameManager.Instance.RemovePostFrame(this);
		}
	}
}
