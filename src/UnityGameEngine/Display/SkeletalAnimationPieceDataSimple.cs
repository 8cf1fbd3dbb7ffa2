/*
 * A skeletal animation piece that always draws one fixed bitmap: every controller gets the same
 * PieceBitmapInfo, and texture ID offsets are passed on to that single object.
 */
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class SkeletalAnimationPieceDataSimple : SkeletalAnimationPieceData
	{
		PieceBitmapInfo bitmapInfo;
		public SkeletalAnimationPieceDataSimple(int textureID, Rect uv, int width, int height, Vector2 center)
		{
			bitmapInfo = new PieceBitmapInfo(textureID, uv, width, height, center);
		}

		public override PieceBitmapInfo GetBitmapInfo(SkeletalAnimationController controller)
		{
			return bitmapInfo;
		}

		public override void AddTextureIDOffset(int offset)
		{
			bitmapInfo.AddTextureIDOffset(offset);
		}

	}
}
