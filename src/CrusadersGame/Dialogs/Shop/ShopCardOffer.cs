/*
 * Builds one shop panel: a chest card flanked by spike decorations, a centered description
 * underneath, a thick resizable background with border flair, and three chains on its right edge.
 * Width is fixed and height follows from the content. The constructor builds the children, Init
 * fills the card and text, and Layout then positions everything. Layout reads the description's
 * measured text size, so it belongs after Init.
 */
namespace CrusadersGame.Dialogs.Shop
{
    using GameScreen.Loot;
    using UnityGameEngine.Display;
    using System.Text.RegularExpressions;
    using UnityEngine;
    using Defs;
    using static GenericDialogBackground;
    
    public class ShopCardOffer : Drawable
    {
        /// <summary>
        /// Written by Layout from the description's bottom plus padding, so it is only meaningful
        /// after Layout has run.
        /// </summary>
        public int FixedHeight;                                                      // Amount of vertical pixels to use.
        private Drawable background = new Drawable("BGThick");                          // The Background, which may have variable height.
        private FlairContainer borderFlair = new FlairContainer();                      // Decorations along the borders.
        private FlairContainer chainFlair = new FlairContainer();                       // Decorations along the borders.
        private ChestCard card = new ChestCard();                                       // Displays the card.
        private Drawable cardFlairLeft = new Drawable("UI_CardFlairSpikes_Left");       // Sword & On the sides of the card
        private Drawable cardFlairRight = new Drawable("UI_CardFlairSpikes_Right");     // Sword & On the sides of the card
        private Drawable description = new Drawable();                                // Text that describes where the card is from.
        public int FixedWidth = 230;                                                   // Width to use.
        
        public ShopCardOffer()
        {
            background.NineRect = Drawable.DefaultNineRect;
            borderFlair.Init();
            
            chainFlair.TopLeft  = new Drawable("UI_CharacterSheet_Chain");
            chainFlair.TopRight = new Drawable("UI_CharacterSheet_Chain");
            chainFlair.BottomLeft = new Drawable("UI_CharacterSheet_Chain");
            chainFlair.TopLeft.rotation  = 90;
            chainFlair.TopRight.rotation = 90;
            chainFlair.BottomLeft.rotation = 90;
            // The three chain pieces are assigned and rotated before this call, so the container
            // has them to attach.
            chainFlair.AddChildren();
                
            addChild(chainFlair);
            addChild(background);            
            addChild(borderFlair);
            addChild(card);
            addChild(cardFlairLeft);
            addChild(cardFlairRight);
            addChild(description);
        }

        public ChestCard Card
        {
            get
            {
                return card;
            }
        }
        
        public void Init(ChestCardDef cardDef, string text)
        {
            card.Init(cardDef, true);

            // Text wraps at 85 percent of the panel width, 195.5 pixels at the default 230.
            description.TextAreaWidth = FixedWidth * 0.85f;
            // Wraps each exact, case-sensitive occurrence of the phrase in braces before the
            // highlight-formatting call; text without the phrase passes through unchanged.
            var cardDesc = Regex.Replace(text, "FREE Golden Card", "{FREE Golden Card}");            
            
            description.SetTextWithHighlightFormating(cardDesc, Color.yellow, "Tiamat20", "center", 0.8f);
        }

        public void Layout()
        {            
            background.Width = FixedWidth;

            // Equal margin on each side of the card, e.g. (230 - 190) / 2 = 20; the same value is
            // reused as the top and bottom margins.
            var pad = ( background.Width - card.FullWidth ) / 2;
            
            // Card coordinates are its center, so the center sits half a card plus the margin in,
            // e.g. 95 + 20 = 115, the middle of a 230-wide panel.
            card.X = card.FullWidth / 2 + pad;
            card.Y = card.FullHeight / 2 + pad;

            var left = card.X - card.FullWidth / 2;
            var top  = card.Y - card.FullHeight / 2;

            cardFlairLeft.X  = left - 1;
            cardFlairRight.X = left + card.FullWidth + 1;

            cardFlairLeft.Y = top + 70;
            cardFlairRight.Y = cardFlairLeft.Y;

            // Centers the description horizontally using the width measured from the text set in
            // Init.
            description.X = (background.Width - description.TextWidth) / 2;
            description.Y = card.Y + card.FullHeight / 2 + pad / 2;
            
            // The panel ends one margin below the description's text, so longer text makes it
            // taller.
            FixedHeight = (int)( description.Y + description.TextHeight + pad );
            background.Height = FixedHeight;

            borderFlair.SetPositions(background);
            
            // All three chains sit on the right edge, at 40 pixels from the top, at mid-height and
            // at 40 pixels from the bottom.
            chainFlair.TopLeft.X       = chainFlair.BottomLeft.X = chainFlair.TopRight.X = FixedWidth;
            chainFlair.TopLeft.Y    = 40;
            chainFlair.TopRight.Y   = FixedHeight / 2;
            chainFlair.BottomLeft.Y = FixedHeight - 40;
        }
    }
}
