/*
 * A wheel entry display: a 100 by 100 icon beneath a title that is centred in a 180-wide area,
 * with underscores shown as spaces.
 */
using UnityGameEngine.Display;

namespace CrusadersGame.TestScreen
{
    public class TestDisplayClass : Drawable
    {
        UniformScaledGraphic icon = new UniformScaledGraphic();
        Drawable title = new Drawable();

        public TestDisplayClass()
        {
            this.addChild(icon);
            this.addChild(title);
        }

        public void Init(int graphicID, string titleText)
        {
            icon.SetSize(100, 100, 1.0f);
            icon.SetGraphicByID(graphicID);

            title.TextAreaWidth = 180.0f;
            title.SetText(titleText.Replace('_' , ' '), "Tiamat22", "center", 0.8f);

            // X 40 centres the icon under the title, since 40 + 50 = 90 is half of 180. Y follows
            // the title's measured height, so SetText must come first.
            icon.X = 40.0f;
            icon.Y = title.TextHeight + 15.0f;
        }
    }
}
