// Stands for Corale.Colore.Core.Color: an RGB colour of the lighting library, one byte a channel.
namespace Corale.Colore.Core
{
    public struct Color
    {
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color White = new Color(255, 255, 255);
        public static readonly Color Red = new Color(255, 0, 0);
        public static readonly Color Green = new Color(0, 255, 0);
        public static readonly Color Blue = new Color(0, 0, 255);
        public static readonly Color Yellow = new Color(255, 255, 0);

        public byte R;
        public byte G;
        public byte B;

        public Color(byte red, byte green, byte blue)
        {
            R = red;
            G = green;
            B = blue;
        }

        /// <summary>Channels in 0–1, scaled to 0–255 and truncated.</summary>
        public Color(float red, float green, float blue)
            : this((byte)(red * 255), (byte)(green * 255), (byte)(blue * 255))
        {
        }

        public static bool operator ==(Color a, Color b) { return a.R == b.R && a.G == b.G && a.B == b.B; }
        public static bool operator !=(Color a, Color b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Color && (Color)obj == this; }
        public override int GetHashCode() { return (R << 16) | (G << 8) | B; }
    }
}
