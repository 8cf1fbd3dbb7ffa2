/*
 * Builds one card of the champion info upgrade panel: a background box, a boxed number with a
 * caption box below it, and a wider box to the right holding an upgrade name and a description.
 * One of two Init overloads fills the texts, either from a single upgrade (required level) or from
 * an upgrade group (owned/total). Layout then sizes the boxes and re-sets each text so that its
 * wrapping and TextHeight follow the new widths. Clear takes away the seven drawables Init adds
 * and keeps only the background the constructor added.
 */
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoUpgradeItem : Drawable
    {
        /// <summary>
        /// Nominal card size. Layout takes the description box height from BaseHeight (96 - 2*10 =
        /// 76), not from the height it is given.
        /// </summary>
        public const int BaseWidth = 380;
        public const int BaseHeight = 96;

        Drawable background = new Drawable("ContainerBox1");

        Drawable numberBG = new Drawable("ContainerBox1");
        Drawable number = new Drawable();
        Drawable numberTitleBG = new Drawable("ContainerBox1");
        Drawable numberTitle = new Drawable();
        Drawable descriptionBG = new Drawable("ContainerBox1");
        Drawable upgradeName = new Drawable();
        Drawable description = new Drawable();
        /// <summary>
        /// Candidate fonts for the description, passed to SetText in Layout together with the
        /// height left under the name.
        /// </summary>
        string[] descriptionFonts = { "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
        /// <summary>
        /// Outer margin around the number column, also used as the gap between the number column
        /// and the description box; descriptionPadding is the inset inside the description box.
        /// </summary>
        int padding = 10;
        int descriptionPadding = 5;

        public ChampionInfoUpgradeItem()
        {
            // The background is the only child added here, so it survives Clear; the other boxes
            // are attached by Init.
            addChild(background);
            background.NineRect = Drawable.DefaultNineRect;
            numberBG.NineRect = Drawable.DefaultNineRect;
            numberTitleBG.NineRect = Drawable.DefaultNineRect;
            descriptionBG.NineRect = Drawable.DefaultNineRect;
        }

        /// <summary>
        /// Fills the card for one upgrade. The name checks run in sequence and each one overwrites
        /// the last, so the required upgrade's specialization name beats the specialization, which
        /// beats the plain name. For example, an upgrade with Name "X" and a nonzero
        /// RequiredUpgradeID shows the specialization name of the required upgrade.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, UpgradeDef upgradeDef)
        {
            addChild(numberBG);
            addChild(number);
            addChild(numberTitleBG);
            addChild(numberTitle);
            addChild(descriptionBG);
            addChild(upgradeName);
            addChild(description);

            // The big number is the hero level at which this upgrade unlocks.
            number.SetText(upgradeDef.RequiredLevel.ToString(), "Tiamat20", Drawable.AlignCenter, 1);
            numberTitle.SetText("Level", "Verdana10", Drawable.AlignCenter, 1);

            // Texts are reset to empty first so that a reused card shows nothing when none of the
            // checks below match.
            upgradeName.SetText(string.Empty, "Tiamat12", Drawable.AlignLeft, 1);
            description.SetText(string.Empty, "Verdana12", Drawable.AlignLeft, 1);

            if (upgradeDef.Name != string.Empty)
            {
                upgradeName.SetText("[" + upgradeDef.Name + "]", "Tiamat12", Drawable.AlignLeft, 1);
            }
            // An unpurchased specialization hides its real name behind a generic label.
            if (upgradeDef.SpecializationName != string.Empty)
            {
                if (upgradeDef.IsPurchased)
                {
                    upgradeName.SetText("[" + upgradeDef.SpecializationName + "]", "Tiamat12", Drawable.AlignLeft, 1);
                }
                else
                {
                    upgradeName.SetText("[Specialization Option]", "Tiamat12", Drawable.AlignLeft, 1);
                }
            }
            if (upgradeDef.RequiredUpgradeID != 0)
            {
                var requiredUpgrade = hero.UpgradeById(upgradeDef.RequiredUpgradeID);
                upgradeName.SetText("[" + requiredUpgrade.SpecializationName + "]", "Tiamat12", Drawable.AlignLeft, 1);
            }

            // The description is filled only for non-specialization upgrades or purchased ones, so
            // an unchosen specialization option keeps an empty description.
            if (upgradeDef.SpecializationName == string.Empty || upgradeDef.IsPurchased)
            {
                var descString = upgradeDef.EffectDef.GetEffectDescription(controller, hero, null);
                description.SetText(descString, "Verdana12", Drawable.AlignLeft, 1);
            }
        }

        /// <summary>
        /// Fills the card for an upgrade group. The number reads owned/total (for example "3/5"),
        /// and the description is always filled from the group's UpgradeDef, with no specialization
        /// handling.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, ChampionInfoGroupUpgrade upgrade)
        {
            addChild(numberBG);
            addChild(number);
            addChild(numberTitleBG);
            addChild(numberTitle);
            addChild(descriptionBG);
            addChild(upgradeName);
            addChild(description);

            number.SetText(upgrade.Owned + "/" + upgrade.Total, "Tiamat20", Drawable.AlignCenter, 1);
            numberTitle.SetText("Unlocked", "Verdana10", Drawable.AlignCenter, 1);

            var upgradeDef = upgrade.UpgradeDef;
            upgradeName.SetText(string.Empty, "Tiamat12", Drawable.AlignLeft, 1);
            description.SetText(string.Empty, "Verdana12", Drawable.AlignLeft, 1);

            if (upgradeDef.Name != string.Empty)
            {
                upgradeName.SetText("[" + upgradeDef.Name + "]", "Tiamat12", Drawable.AlignLeft, 1);
            }

            var descString = upgradeDef.EffectDef.GetEffectDescription(controller, hero, null);
            description.SetText(descString, "Verdana12", Drawable.AlignLeft, 1);
        }

        /// <summary>
        /// Uses fixed pixel geometry. The number box is 70x56 at (10,10), the caption box is 70x20
        /// right under it (y = 66, bottom 86), and the description box is 280 wide at x = 10+70+10
        /// = 90. Only the background follows the width and height passed in.
        /// </summary>
        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;
            
            numberBG.Width = 70;
            numberBG.Height = 56;
            numberBG.X = padding;
            numberBG.Y = padding;
            number.TextAreaWidth = numberBG.Width;
            // Re-setting the same text makes TextHeight match the new TextAreaWidth, which the
            // centering on the next lines depends on.
            number.SetText(number.GetText(), number.GetFont(), number.GetAlignment(), 1);
            number.X = numberBG.X;
            // Centers the number vertically in its box; a 24-high text gives y = 10 + (56-24)/2 =
            // 26.
            number.Y = numberBG.Y + (numberBG.Height - number.TextHeight) / 2;

            numberTitleBG.Width = 70;
            numberTitleBG.Height = 20;
            numberTitleBG.X = numberBG.X;
            numberTitleBG.Y = numberBG.Y + numberBG.Height;
            numberTitle.TextAreaWidth = numberTitleBG.Width;
            numberTitle.SetText(numberTitle.GetText(), numberTitle.GetFont(), numberTitle.GetAlignment(), 1);
            numberTitle.X = numberTitleBG.X;
            numberTitle.Y = numberTitleBG.Y + (numberTitleBG.Height - numberTitle.TextHeight) / 2;

            descriptionBG.Width = 280;
            // 96 - 20 = 76 high from y = 10, so it ends at 86, level with the bottom of the
            // caption box.
            descriptionBG.Height = BaseHeight - 2 * padding;
            descriptionBG.X = numberBG.X + numberBG.Width + padding;
            descriptionBG.Y = numberBG.Y;

            // The name wraps within 280 - 2*5 = 270 pixels.
            upgradeName.TextAreaWidth = descriptionBG.Width - 2 * descriptionPadding;
            upgradeName.SetText(upgradeName.GetText(), upgradeName.GetFont(), upgradeName.GetAlignment(), 1);
            upgradeName.X = descriptionBG.X + descriptionPadding;
            upgradeName.Y = descriptionBG.Y + descriptionPadding;

            description.TextAreaWidth = upgradeName.TextAreaWidth;
            // Height left for the description after the name and both insets. With a 16-high name
            // this is 76 - 16 - 10 = 50. The name must be re-set first so that its TextHeight is
            // current.
            int descriptionHeight = (int)(descriptionBG.Height - upgradeName.TextHeight - 2 * descriptionPadding);
            description.SetText(description.GetText(), descriptionHeight, descriptionFonts, description.GetAlignment(), 1);
            description.X = upgradeName.X;
            // The description starts directly under the name's last line.
            description.Y = upgradeName.Y + upgradeName.TextHeight;
        }

        /// <summary>
        /// Undoes Init's addChild calls so that the card can be filled again; the background stays
        /// attached.
        /// </summary>
        public void Clear()
        {
            removeChild(numberBG);
            removeChild(number);
            removeChild(numberTitleBG);
            removeChild(numberTitle);
            removeChild(descriptionBG);
            removeChild(upgradeName);
            removeChild(description);
        }
    }
}
