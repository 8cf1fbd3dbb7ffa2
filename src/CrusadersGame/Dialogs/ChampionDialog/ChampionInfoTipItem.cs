/*
 * Lays out an upgrade tip as a compact row for the champion tips panel: the inherited background
 * is detached, the lock icons sit at the left, and the requirement and description texts are
 * stacked beside them.
 */
using CrusadersGame.Defs;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoTipItem : UpgradeTip
    {
        private const int padding = 10;

        public ChampionInfoTipItem()
        {
            // The panel draws its own box behind each tip, so the inherited background is dropped.
            removeChild(background);
        }

        public override void Layout(int width, int height)
        {
            lockedIcon.SetHeight(32);
            lockedIcon.X = 10;
            lockedIcon.Y = (height - lockedIcon.Height) / 2f;
            unlockedIcon.SetHeight(32);
            // The unlocked icon is centred horizontally on the locked one, so both occupy the same
            // spot.
            unlockedIcon.X = lockedIcon.X + (lockedIcon.Width - unlockedIcon.Width) / 2f;
            unlockedIcon.Y = (height - unlockedIcon.Height) / 2f;

            // Leaves 10 on the left, 10 between icon and text and 10 on the right: width 680 and a
            // 32-wide icon give 618 of text starting at x 52.
            requirementText.TextAreaWidth = width - 30 - lockedIcon.Width;
            requirementText.SetText(requirementText.GetText(), requirementText.GetFont(), "left", 1);
            requirementText.X = lockedIcon.X + lockedIcon.Width + 10;
            // Centres requirement plus description as one block; the description then follows
            // directly below.
            requirementText.Y = (height - requirementText.TextHeight - descriptionText.TextHeight) / 2;

            descriptionText.TextAreaWidth = requirementText.TextAreaWidth;
            descriptionText.SetText(descriptionText.GetText(), descriptionText.GetFont(), "left", 1);
            descriptionText.X = requirementText.X;
            descriptionText.Y = requirementText.Y + requirementText.TextHeight;
        }
    }
}
