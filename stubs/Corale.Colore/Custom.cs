// Stands for Corale.Colore.Razer.Keyboard.Effects.Custom: a keyboard colour grid of 6 rows × 22 columns.
using Corale.Colore.Core;

namespace Corale.Colore.Razer.Keyboard.Effects
{
    public class Custom
    {
        private const int Columns = 22;
        private readonly Color[] colors = new Color[6 * Columns];

        public Custom(Color color)
        {
            Set(color);
        }

        public Color this[int index]
        {
            get { return colors[index]; }
            set { colors[index] = value; }
        }

        public Color this[int row, int column]
        {
            get { return colors[row * Columns + column]; }
            set { colors[row * Columns + column] = value; }
        }

        public Color this[Key key]
        {
            // The key value is the flat cell here; the library reads its high byte as row and its
            // low byte as column.
            get { return colors[(int)key]; }
            set { colors[(int)key] = value; }
        }

        public void Set(Color color)
        {
            for (int i = 0; i < colors.Length; i++)
                colors[i] = color;
        }

        public Custom Clone()
        {
            Custom copy = new Custom(Color.Black);
            colors.CopyTo(copy.colors, 0);
            return copy;
        }
    }
}
