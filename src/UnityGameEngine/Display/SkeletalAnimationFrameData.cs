/*
 * Holds one piece's transform on one frame: draw depth, rotation in radians, x and y scale, and
 * position. Values are stored as doubles and cast to float by the controller, which sorts pieces
 * by depth and mirrors them using the signs of the scales. A piece absent on a frame has a null
 * entry in its frame list rather than an instance.
 */
namespace UnityGameEngine.Display
{

    public class SkeletalAnimationFrameData
    {
        private int depth;
        private double rotation;
        private double scaleX;
        private double scaleY;
        private double x;
        private double y;

        public SkeletalAnimationFrameData(int depth, double rotation, double scaleX, double scaleY, double x, double y)
        {
            this.depth = depth;
            this.rotation = rotation;
            this.scaleX = scaleX;
            this.scaleY = scaleY;
            this.x = x;
            this.y = y;
        }

        public int Depth
        {
            get { return depth; }
        }

        public double Rotation
        {
            get { return rotation; }
        }

        public double ScaleX
        {
            get { return scaleX; }
        }

        public double ScaleY
        {
            get { return scaleY; }
        }

        public double X
        {
            get { return x; }
        }

        public double Y
        {
            get { return y; }
        }
    }

}
