/*
 * Base class for a strip shown under a hero selector entry: a transparent box background plus a
 * content container that subclasses fill. Init stores the dialog, controller and hero, then calls
 * InitInternal. Layout sizes the background, lets the subclass arrange its content through
 * LayoutInternal, and then centers the content using the size last reported through
 * SetContentSize.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroSelector
{
    public abstract class HeroItemAdditionalDisplay : Drawable
    {
        Drawable bg = new Drawable("ContainerBox1Transparent");
        int contentWidth = 10;
        int contentHeight = 10;
        /// <summary>
        /// True while Layout runs, so that a SetContentSize call made from LayoutInternal does not
        /// start a nested Layout.
        /// </summary>
        bool inLayout = false;

        protected CrusadersGameController controller;
        protected Hero hero;
        protected HeroSelectorDialog parentDialog;

        protected Drawable content = new Drawable();
        /// <summary>
        /// The last width given to Layout, reused when SetContentSize triggers a relayout from
        /// outside Layout.
        /// </summary>
        int layoutWidth = 10;
        int layoutHeight = 10;

        public HeroItemAdditionalDisplay()
        {
            bg.NineRect = DefaultNineRect;
            addChild(bg);
            addChild(content);
        }


        public virtual int GetContentHeight()
        {
            return 50;
        }

        public int GetDisplayHeight()
        {
            // Adds a 4-pixel margin, so a content height of 31 gives a display height of 35.
            return GetContentHeight() + 4;
        }

        /// <summary>
        /// Records the content size. Outside a layout pass it lays out again at the last width;
        /// inside one, the centering at the end of Layout picks the size up.
        /// </summary>
        public void SetContentSize(int contentWidth, int contentHeight)
        {
            this.contentWidth = contentWidth;
            this.contentHeight = contentHeight;

            if(!inLayout)
            {
                Layout(layoutWidth);
            }
        }

        public void Layout(int width)
        {
            inLayout = true;

            layoutWidth = width;
            bg.Width = width;
            bg.Height = GetDisplayHeight();
            LayoutInternal(width);

            content.X = (width - contentWidth) * 0.5f;
            // Vertical centering uses this drawable's own Height, not the background height.
            content.Y = (Height - contentHeight) * 0.5f;

            inLayout = false;
        }

        protected virtual void LayoutInternal(int width)
        {
            
        }

        abstract protected void InitInternal();

        public void Init(HeroSelectorDialog parentDialog, CrusadersGameController controller, Hero hero)
        {
            this.parentDialog = parentDialog;
            this.controller = controller;
            this.hero = hero;

            InitInternal();
        }
    }
}
