/*
 * Lays out the biography tab of the champion popup. It stacks two 580x190 text boxes on the left
 * and places three container boxes, with no content set here, to their right and below. Init
 * splits the hero's backstory at spaces and measures it word by word in Verdana12. Words that fit
 * in three indented lines go into one text drawable, and the rest go into a full-width one beneath
 * it. The lower box then repeats the same two texts. Layout places the continuation text using the
 * measured height of the first block, so Init must run before Layout.
 */
using System;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;


namespace CrusadersGame.Dialogs.ChampionDialog
{
    /// <summary>
    /// This panel shows the Biography Panel in the Champion modal popup
    /// </summary>
    public class ChampionInfoBiographyPanel:Drawable
    {
        public static readonly int BaseWidth = 900;
        public static readonly int BaseHeight = 610;

        
        private Drawable inWorldBioBG = new Drawable("ContainerBox1");
        private Drawable inWorldBio1 = new Drawable();
        private Drawable inWorldBio2 = new Drawable();
        private Drawable outWorldBioBG = new Drawable("ContainerBox1");
        private Drawable outWorldBio1 = new Drawable();
        private Drawable outWorldBio2 = new Drawable();
        private Drawable conceptTall = new Drawable("ContainerBox1");
        private Drawable conceptWide = new Drawable("ContainerBox1");
        private Drawable conceptSmall = new Drawable("ContainerBox1");

        private int padding = 10;
        /// <summary>
        /// Left indent, in pixels, of the first three lines of each biography, which is why the
        /// first text drawable is 40 narrower than the second.
        /// </summary>
        private int indentWidth = 40;

        public ChampionInfoBiographyPanel()
        {
            addChild(inWorldBioBG);
            addChild(inWorldBio1);
            addChild(inWorldBio2);
            addChild(outWorldBioBG);
            addChild(outWorldBio1);
            addChild(outWorldBio2);
            addChild(conceptTall);
            addChild(conceptWide);
            addChild(conceptSmall);

            inWorldBioBG.NineRect = Drawable.DefaultNineRect;
            outWorldBioBG.NineRect = Drawable.DefaultNineRect;
            conceptTall.NineRect = Drawable.DefaultNineRect;
            conceptWide.NineRect = Drawable.DefaultNineRect;
            conceptSmall.NineRect = Drawable.DefaultNineRect;

            inWorldBioBG.Width = 580;
            inWorldBioBG.Height = 190;

            // Text width left inside the box is 580 - 2*10 - 40 = 520 for the indented first
            // lines, and 580 - 20 = 560 for the continuation.
            inWorldBio1.TextAreaWidth = (inWorldBioBG.Width - 2 * padding - indentWidth);
            inWorldBio2.TextAreaWidth = (inWorldBioBG.Width - 2 * padding);


            outWorldBioBG.Width = 580;
            outWorldBioBG.Height = 190;

            outWorldBio1.TextAreaWidth = (outWorldBioBG.Width - 2 * padding - indentWidth);
            outWorldBio2.TextAreaWidth = (outWorldBioBG.Width - 2 * padding);


            // conceptTall is 390 high so it spans both 190-high biography boxes plus the 10-pixel
            // gap between them.
            conceptTall.Width = 290;
            conceptTall.Height = 390;

            conceptWide.Width = 520;
            conceptWide.Height = 190;
            
            conceptSmall.Width = 350;
            conceptSmall.Height = 190;
        }

        public void Init(CrusadersGameController controller, Hero hero)
        {
            string[] words = hero.Def.CharacterDetails.Backstory.Split(' ');

            string firstPart = String.Empty;
            string secondPart = String.Empty;

            //set up the number of lines we want
            inWorldBio1.SetText("0\n0\n0", "Verdana12");
            // Measuring three one-character lines gives the height of a three-line block, and the
            // word loop checks against that limit; lineHeight therefore holds three lines, not
            // one.
            int lineHeight = (int)inWorldBio1.TextHeight;


            inWorldBio1.SetText(String.Empty, "Verdana12");
            int j = 0;

            // Appends one word at a time and measures again. The loop stops right after the first
            // word that pushes the text past three lines, or when the words run out, so j ends one
            // past the last word tried.
            while (inWorldBio1.TextHeight <= lineHeight && j < words.Length)
            {
                firstPart += words[j];
                inWorldBio1.SetText(firstPart, "Verdana12");
                firstPart += " ";
                j = j + 1;
            }

            // Only taken when a word overflowed; if every word fit, secondPart stays empty and the
            // continuation text is blank.
            if (inWorldBio1.TextHeight > lineHeight)
            {
                // Steps j back so the overflowing word becomes the first word of the second part.
                j--;
                // firstPart ends with the overflowing word plus a trailing space, so index Length
                // - 2 is that word's last character. Walking back to the preceding space and
                // cutting there drops both the word and the space before it. For "a b c " the cut
                // is at 3, leaving "a b".
                int length = firstPart.Length - 2;
                //get rid of the word that caused the overflow
                while (firstPart[length] != ' ')
                {
                    length--;
                }
                firstPart = firstPart.Substring(0, length);
                inWorldBio1.SetText(firstPart, "Verdana12");
            }

            // Remaining words, each followed by a space, become the full-width continuation text.
            for (; j < words.Length; j++)
            {
                secondPart += words[j] + " ";
            }
            inWorldBio2.SetText(secondPart, "Verdana12");

            // The lower box shows the same split texts as the upper one, not a separate backstory.
            outWorldBio1.SetText(inWorldBio1.GetText(), "Verdana12");
            outWorldBio2.SetText(inWorldBio2.GetText(), "Verdana12");
        }

        public void Layout(int width, int height)
        {
            inWorldBioBG.X = padding;
            inWorldBioBG.Y = padding;

            // First-block text is offset by the indent, while continuation text starts at the
            // box's inner left edge, directly below the first block's measured height.
            inWorldBio1.X = inWorldBioBG.X + padding + indentWidth;
            inWorldBio1.Y = inWorldBioBG.Y + padding;

            inWorldBio2.X = inWorldBioBG.X + padding;
            inWorldBio2.Y = inWorldBio1.Y + inWorldBio1.TextHeight;



            // With padding 10 and box height 190, the lower box sits at Y = 10 + 190 + 10 = 210.
            outWorldBioBG.X = inWorldBioBG.X;
            outWorldBioBG.Y = inWorldBioBG.Y + inWorldBioBG.Height + padding;

            outWorldBio1.X = outWorldBioBG.X + padding + indentWidth;
            outWorldBio1.Y = outWorldBioBG.Y + padding;

            outWorldBio2.X = outWorldBioBG.X + padding;
            outWorldBio2.Y = outWorldBio1.Y + outWorldBio1.TextHeight;



            // Concept boxes fill the area right of and below the biographies: conceptTall at X =
            // 10 + 580 + 10 = 600, conceptWide at Y = 210 + 190 + 10 = 410, and conceptSmall
            // beside it at X = 10 + 520 + 10 = 540.
            conceptTall.X = inWorldBioBG.X + inWorldBioBG.Width + padding;
            conceptTall.Y = inWorldBioBG.Y;

            conceptWide.X = outWorldBioBG.X;
            conceptWide.Y = outWorldBioBG.Y + outWorldBioBG.Height + padding;
            
            conceptSmall.X = conceptWide.X + conceptWide.Width + padding;
            conceptSmall.Y = conceptWide.Y;

        }
    }
}
