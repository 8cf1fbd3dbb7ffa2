/*
 * Builds a small fixed-size "saving" badge: a nine-sliced 100 by 40 background with a localized
 * caption laid over it, vertically centered, with neither layer taking mouse input.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class SaveIndicator : Drawable
    {
        private Drawable background = new Drawable("BGThin");
        private Drawable saveText = new Drawable();

        public SaveIndicator()
        {
            background.NineRect = Drawable.DefaultNineRect;
            background.Height = 40;
            background.Width = 100;
            saveText.TextAreaWidth = 100;
            saveText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("saving_popup_saving"), "Tiamat14", "center", 1.0f);
            saveText.X = 3;
            // Centers the caption in the box height; a caption 14 pixels tall gives (40 - 14) / 2
            // = 13.
            saveText.Y = (background.Height - saveText.TextHeight) / 2;

            background.MouseEnabled = false;
            saveText.MouseEnabled = false;
            addChild(background);
            addChild(saveText);
        }
    }
}
