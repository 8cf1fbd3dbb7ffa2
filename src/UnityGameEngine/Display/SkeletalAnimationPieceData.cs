/*
 * Defines how a piece resolves its image. SkeletalAnimationPieceData is the abstract source.
 * PieceBitmapInfo is the resolved result, whose kind is fixed by the constructor used: Static for
 * a texture region with size and center, Animated for a nested clip, or Empty. The avatar variant
 * resolves by key through the owner graphic's AnimationSetPieces.
 */
using UnityEngine;

namespace UnityGameEngine.Display
{
    public abstract class SkeletalAnimationPieceData
    {
        public abstract PieceBitmapInfo GetBitmapInfo(SkeletalAnimationController controller);
        public abstract void AddTextureIDOffset(int offset);
    }

    public class PieceBitmapInfo
    {
        /// <summary>
        /// A shared instance of the Empty kind. CreatePiece treats it the same as null and builds
        /// no Drawable.
        /// </summary>
        public static readonly PieceBitmapInfo EmptyPiece = new PieceBitmapInfo();

        public enum PieceType
        {
            Animated,
            Static,
            Empty
        }

        public readonly PieceType Type;
        /// <summary>
        /// Mutable, unlike the other fields, so AddTextureIDOffset can shift it.
        /// </summary>
        private int textureId;
        public readonly Rect UV;
        public readonly int Width;
        public readonly int Height;
        public readonly Vector2 Center;
        public readonly SkeletalAnimationClipData AnimatedData;

        public PieceBitmapInfo()
        {
            Type = PieceType.Empty;
        }

        public PieceBitmapInfo(int textureId, Rect uv, int width, int height, Vector2 center)
        {
            Type = PieceType.Static;
            this.textureId = textureId;
            UV = uv;
            Width = width;
            Height = height;
            Center = center;
            AnimatedData = null;
        }

        /// <summary>
        /// Texture ID, width and height of -1 mark that this piece has no bitmap of its own; the
        /// nested clip supplies the images.
        /// </summary>
        public PieceBitmapInfo(SkeletalAnimationClipData animatedData)
        {
            Type = PieceType.Animated;
            textureId = -1;
            Width = -1;
            Height = -1;
            AnimatedData = animatedData;
        }

        public int TextureID
        {
            get
            {
                return textureId;
            }
        }

        /// <summary>
        /// The Empty kind ignores the offset. The Animated kind forwards it to the nested clip,
        /// which shifts only if that clip is Simple.
        /// </summary>
        public void AddTextureIDOffset(int offset)
        {
            switch (Type)
            {
                case PieceType.Animated:
                    AnimatedData.AddTextureIDOffset(offset);
                    break;
                case PieceType.Static:
                    textureId += offset;
                    break;
            }
        }
    }

    public class SkeletalAnimationPieceDataAvatar : SkeletalAnimationPieceData
    {
        private string key;

        public SkeletalAnimationPieceDataAvatar(string key)
        {
            this.key = key;
        }

        public string Key { get { return key; } }
        /// <summary>
        /// Returns null when the owner, its graphic or AnimationSetPieces is null, or when the key
        /// is absent. The controller may then use a replacement keyed the same way, or else build
        /// no Drawable.
        /// </summary>
        public override PieceBitmapInfo GetBitmapInfo(SkeletalAnimationController controller)
        {
            if (controller.Owner != null && controller.Owner.Graphic != null &&
                controller.Owner.Graphic.AnimationSetPieces != null)
            {
                return controller.Owner.Graphic.AnimationSetPieces.ContainsKey(key) ? 
                    controller.Owner.Graphic.AnimationSetPieces[key] : null;
            }
            return null; // no key matches
        }

        /// <summary>
        /// The offset is ignored; this piece carries no texture ID, since it resolves its bitmap by
        /// key.
        /// </summary>
        public override void AddTextureIDOffset(int offset)
        {
            // nothing to do - no custom assets right now
        }
    }
}
