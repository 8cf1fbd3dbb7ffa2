/*
 * Draws one formation-ability card: a background box with a title bar and a description below it.
 * The constructor attaches only the background, so a card that never gets Init, as used to pad
 * columns, stays an empty box; Init attaches the title and text, and Layout sizes the card and
 * fits the description into the space under the title.
 */
using CrusadersGame.Effects;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoFormationAbilityItem : Drawable
    {
        public const int BaseWidth = 280;
        public const int BaseHeight = 155;

        private Drawable background = new Drawable("ContainerBox1");
        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();
        private Drawable description = new Drawable();
        /// <summary>
        /// Candidate fonts, largest first, handed to SetText in Layout together with the height
        /// left for the description.
        /// </summary>
        private string[] descriptionFonts = new string[] { "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
        private int padding = 10;

        public ChampionInfoFormationAbilityItem()
        {
            addChild(background);
            background.NineRect = Drawable.DefaultNineRect;
            titleBG.NineRect = Drawable.DefaultNineRect;
        }

        public void Init(Effect effect)
        {
            // Attached here rather than in the constructor so blank cards show nothing but the
            // background.
            addChild(titleBG);
            addChild(title);
            addChild(description);
            title.SetText(effect.Name, "Tiamat16", "left");
            description.SetText(effect.GetDescription(), "Verdana12", "left");
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;
            titleBG.Width = width - 2 * padding;
            titleBG.Height = 30;
            titleBG.X = padding;
            titleBG.Y = padding;
            title.X = titleBG.X + (titleBG.Width - title.TextWidth) / 2f;
            title.Y = titleBG.Y + (titleBG.Height - title.TextHeight) / 2f;
            // Wraps the description to the title bar's width, 20 less than the card.
            description.TextAreaWidth = width - 2 * padding;
            // With height 155 and padding 10: 155 - (10 + 30 + 20) = 95.
            int descriptionHeight = (int)(height - (titleBG.Y + titleBG.Height + 2 * padding));
            description.SetText(description.GetText(), descriptionHeight, descriptionFonts, description.GetAlignment());
            description.X = padding;
            // Starts one padding below the title bar: 10 + 30 + 10 = 50 at the base size.
            description.Y = titleBG.Y + titleBG.Height + padding;
        }
    }
}
