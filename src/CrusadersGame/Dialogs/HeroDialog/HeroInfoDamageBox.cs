/*
 * Shows a hero's base and ultimate attacks as two stacked HeroInfoDamageBoxItem rows; Init fills
 * both from the hero, and Layout centres them horizontally and pushes the second row down to the
 * bottom of the given height.
 */
using UnityEngine;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.VisualEffects;
using Corale.Colore.Core;
using Corale.Colore.Razer.Mouse;
using BestHTTP;
using UnityGameEngine;
using UnityGameEngine.Network;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.HeroDialog
{
    public class HeroInfoDamageBox : Drawable
    {
        protected Hero hero;
        protected HeroInfoDamageBoxItem primaryAttack = new HeroInfoDamageBoxItem();
        protected HeroInfoDamageBoxItem secondaryAttack = new HeroInfoDamageBoxItem();
        
        public HeroInfoDamageBox()
        {
            addChild(primaryAttack);
            addChild(secondaryAttack);
        }

        public void Init(Hero hero)
        {
            this.hero = hero;
            // The strings label each row, pairing the base attack with "Base" and the ultimate
            // with "Ultimate".
            this.primaryAttack.Init(hero, hero.BaseAttack, "Base");
            this.secondaryAttack.Init(hero, hero.UltimateAttack, "Ultimate");            
        }


        /// <summary>
        /// Centring uses each item's own width, so items must be initialised before layout. The
        /// vertical gap is whatever height is left after two item heights: with height 100 and
        /// ItemHeight 30, h is 40 and the ultimate row sits 70 below the base row.
        /// </summary>
        public virtual void Layout(int width, int height)
        {
            primaryAttack.X = (width - primaryAttack.Width) / 2;
            secondaryAttack.X = (width - secondaryAttack.Width) / 2;

            int h = height - (HeroInfoDamageBoxItem.ItemHeight * 2);

            secondaryAttack.Y = primaryAttack.Y + HeroInfoDamageBoxItem.ItemHeight + h;
        }
    }
}
