/*
 * Shows a hero portrait as a 64x64 clickable tile. Only the background takes mouse events; the
 * portrait and its highlight copy have them turned off. Hover shows the additive highlight at 0.3
 * alpha, exit returns it to the selection state, and a click passes Hero to OnClicked. Selected
 * switches the background frame and sets the highlight.
 */
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using CrusadersGame.User;
using System;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    using GameScreen;

    public class ChampionInfoSelectBox : Drawable
    {
		public const int BaseWidth = 64;
		public const int BaseHeight = 64;

        public System.Action<Hero> OnClicked = null;

        private Hero hero = null;

        protected Drawable background = new Drawable("UI_CharacterScreen_CharacterBox");
        /// <summary>
        /// At 60x60 and offset (2, 2), the portrait leaves a 2-pixel border inside the 64x64
        /// background.
        /// </summary>
        protected UniformScaledGraphic portrait = new UniformScaledGraphic(60, 60);
        protected UniformScaledGraphic highlight = new UniformScaledGraphic(60, 60);

        private bool selected = false;

        public ChampionInfoSelectBox()
        {
            this.addChild(this.background);
            this.addChild(this.portrait);
            this.addChild(this.highlight);

            this.background.NineRect = Drawable.DefaultNineRect;
            this.highlight.Alpha = 0;
            this.highlight.Additive = true;
            this.highlight.MouseEnabled = false;

            this.background.Width = ChampionInfoSelectBox.BaseWidth;
            this.background.Height = ChampionInfoSelectBox.BaseHeight;

            this.portrait.X = 2;
            this.portrait.Y = 2;
            this.highlight.X = 2;
            this.highlight.Y = 2;
            this.portrait.MouseEnabled = false;

            this.background.Events.MouseClick += Events_MouseClick;
            this.background.Events.MouseEnter += Events_MouseEnter;
            this.background.Events.MouseExit += Events_MouseExit;
        }

        void Events_MouseExit(Drawable e)
        {
            // Leaving keeps the highlight showing at 0.3 when selected, so hover never clears the
            // selection look.
            this.highlight.Alpha = this.selected ? .3f : 0;
        }

        void Events_MouseEnter(Drawable e)
        {
            this.highlight.Alpha = .3f;
        }

        void Events_MouseClick(Drawable e)
        {
            // Before Init runs, Hero is null and the callback receives null.
            if (this.OnClicked != null)
                this.OnClicked(this.Hero);
        }

        #region Object Accessor

        public Hero Hero
        {
            get { return this.hero; }
        }

        #endregion

        public void Init(Hero hero)
        {
            this.hero = hero;
            this.portrait.SetGraphicByID(hero.Def.PortraitGraphic, 1);
			this.highlight.SetGraphicByID(hero.Def.PortraitGraphic, 1);

            // Each Init clears the selection, setting background frame 0 and highlight alpha 0.
            this.Selected = false;
        }

        public bool Selected
        {
            get { return this.selected; }
            set 
            {
                this.selected = value;
                this.background.gotoAndStop(this.selected ? 1 : 0);
                this.highlight.Alpha = this.selected ? .3f : 0;
            }
        }
    }
}
