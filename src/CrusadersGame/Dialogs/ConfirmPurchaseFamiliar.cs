using CrusadersGame.Defs;
using CrusadersGame.User;
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// Confirmation dialog for buying a familiar. The Buy button is disabled when the player's
    /// RedRubies are below the familiar's GemCost.
    /// </summary>
    public class ConfirmPurchaseFamiliar : Dialog
    {
        private FamiliarDef def;

        // called when the user clicks OK(true) or cancel(false)
        private Action<bool> OnAccept;

        protected Drawable background = new Drawable("BGStandard");
        
        private FlairContainer borderFlair = new FlairContainer();

        protected UniformScaledGraphic icon = new UniformScaledGraphic();

        protected Drawable text = new Drawable();
        protected ResponseButtonsHolder responseButtons = new ResponseButtonsHolder("Yes", "Cancel", "Tiamat18");

        //gem override items
        private UniformScaledGraphic gemIcon = new UniformScaledGraphic("GemIcon", 20, 20, 1f);
        private Drawable costText = new Drawable(); // text for cost

        private int iconSize = 80;

        // width of the dialog box
        private int FixedWidth = 380;

        private int StartHeight = 80;
        // y pos of starting rect
        private int yStart = 20;

        public ConfirmPurchaseFamiliar(Drawable parentClip) : base(parentClip)
        {
            background.NineRect = Drawable.DefaultNineRect;

            // create and add the corner flair containers
            borderFlair.TopLeft = new Drawable("BorderFlair_1");
            borderFlair.BottomLeft = new Drawable("BorderFlair_2");
            borderFlair.TopRight = new Drawable("BorderFlair_1");
            // A ScaleX of -1 mirrors the left-hand flair image, so the right corners reuse the
            // same art flipped.
            borderFlair.TopRight.ScaleX = -1;
            borderFlair.BottomRight = new Drawable("BorderFlair_2");
            borderFlair.BottomRight.ScaleX = -1;
            // AddChildren adds whatever is in the four slots at call time, so all four corners
            // must be assigned before this call.
            borderFlair.AddChildren();

            addChild(background);
            addChild(borderFlair);
            addChild(icon);
            addChild(text);
            addChild(responseButtons);
            addChild(gemIcon);
            addChild(costText);

            responseButtons.AcceptButton.OnClick = ClickedConfirm;
            responseButtons.RefuseButton.OnClick = ClickedCancel;

            text.TextAreaWidth = FixedWidth * 0.75f;
            responseButtons.Layout(FixedWidth);
        }

        #region Callbacks

        private void ClickedCancel()
        {
            // we do want to use the callback
            if (OnAccept != null)
            {
                OnAccept(false);
            }
            // The dialog hides after the callback on both OK and Cancel, so the callback runs
            // while the dialog is still shown.
            Hide(false);
        }
        private void ClickedConfirm()
        {
            // we do want to use the callback
            if (OnAccept != null)
            {
                OnAccept(true);
            }
            Hide(false);
        }
        #endregion

        /// <summary>
        /// Show a version of the confirm purchase popup for a familiar
        /// </summary>
        /// <param name="def">the familiar to purchase</param>
        /// <param name="startX"> the x location to show the animation from</param>
        /// <param name="startY"> the y location to show the animation from</param>
        /// <param name="confirmCallback">callback when the user presses OK(true) or Cancel(false)</param>
        public void Show(FamiliarDef def, int? startX = null, int? startY = null, Action<bool> confirmCallback = null)
        {
            OnAccept = confirmCallback;
            this.def = def;
            responseButtons.UpdateTexts("Buy", "Cancel");

            icon.SetSize(iconSize, iconSize);
            icon.SetGraphicByID(def.GraphicID, 1);

            // set up cost display
            addChild(costText);

            // Re-enable the accept button on every Show, because an earlier Show may have disabled
            // it. The gem branch below may disable it again.
            responseButtons.AcceptButton.Enabled = true;

            // A GemCost of zero or less hides the cost line and gem icon and leaves Buy enabled.
            if (def.GemCost > 0)
            {
                // Equal counts as affordable: 50 rubies against a cost of 50 allows the purchase.
                bool hasEnoughRubies = CrusadersGame.User.UserData.Instance.RedRubies >= def.GemCost;

                costText.SetText("Cost " + def.GemCost.FormatBigNumber(), "Tiamat14", "left");
                costText.Tint = hasEnoughRubies ? Color.yellow : Color.red; // tint if too gem poor
                responseButtons.AcceptButton.Enabled = hasEnoughRubies; // prevent buy if don't have enough rubies

                // make sure they exist and are in
                addChild(costText);
                addChild(gemIcon);
            }
            else
            {
                // remove if it isn't needed
                removeChild(costText);
                removeChild(gemIcon);
            }

            // title text
            text.SetText("Purchase " + def.Name, "Tiamat16", "center");

            // force the desired size of the box
            int h = 230;
            int w = FixedWidth;

            // The expand transition is set only when both start coordinates are given. Otherwise
            // the existing dt is left as it is.
            if (startX != null && startY != null) // we're animating this guy
            {
                //remember that startX and startY are relative to dialog
                dt = new DialogTransitionerExpand(this);
                DialogTransitionerExpand animator = (DialogTransitionerExpand)dt;
                // The end position centres the box on screen: a 1920 wide screen gives (1920 -
                // 380) / 2 = 770.
                animator.SetValues((int)startX, (int)startY, (GameSettings.ScreenWidth - w) / 2, (GameSettings.ScreenHeight - h) / 2);

            }

            // setup background rect
            background.Width = w;
            background.Height = h;

            DialogWidth = w;
            DialogHeight = h;

            // recalculate the location of the background rect
            Layout(w, h);

            // start it up
            ShowDialog(null);
        }
        /// <summary>
        /// Positions the dialog's children
        /// </summary>
        private void Layout(int width, int height)
        {
            // corner flair
            borderFlair.TopLeft.X = borderFlair.BottomLeft.X = -9;
            // The corner flair sits 9 px outside each side edge and 10 px above the top.
            borderFlair.TopRight.X = borderFlair.BottomRight.X = width + 9;
            borderFlair.TopLeft.Y = borderFlair.TopRight.Y = -10;
            borderFlair.BottomLeft.Y = borderFlair.BottomRight.Y = height - 31;

            // reposition the accept/decline buttons
            responseButtons.Y = height - 3 * responseButtons.Height / 2;

            // icon
            icon.X = (width - iconSize) / 2;
            icon.Y = yStart;

            // Text
            text.Y = icon.Y + icon.Height + 15;
            // The text area is 0.75 of FixedWidth, so 380 gives a 285 wide area at X = (380 - 285)
            // / 2 = 47.5.
            text.X = (width - text.TextAreaWidth) / 2;

            // cost
            costText.X = (width - (costText.TextWidth + gemIcon.MaxWidth + 5)) / 2;
            costText.Y = text.Y + 25;

            // gem icon
            gemIcon.X = costText.X + costText.TextWidth + 5;
            gemIcon.Y = costText.Y + 1;
        }


        internal class FlairContainer : Drawable
        {
            private Drawable[] flair = new Drawable[4];

            public Drawable TopLeft { get { return flair[0]; } set { flair[0] = value; } }
            public Drawable TopRight { get { return flair[1]; } set { flair[1] = value; } }
            public Drawable BottomLeft { get { return flair[2]; } set { flair[2] = value; } }
            public Drawable BottomRight { get { return flair[3]; } set { flair[3] = value; } }

            public void AddChildren()
            {
                addChild(flair[0]);
                addChild(flair[1]);
                addChild(flair[2]);
                addChild(flair[3]);
            }
        }
    }
}
