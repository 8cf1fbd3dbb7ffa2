using UnityEngine;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.Debug;
using CrusadersGame.Dialogs;
using CrusadersGame.Debug.Dialog;
using CrusadersGame.UIComponents;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Systems.UpdateSystem;
using Corale.Colore.Core;
using Corale.Colore.Razer.Mouse;
using Corale.Colore.Razer.Mouse.Effects;
using CrusadersGame.Gen;
using BestHTTP;
using UnityGameEngine;
using UnityGameEngine.Events;
using UnityGameEngine.Network;
using UnityGameEngine.Leaderboard;
using UnityGameEngine.Audio;
using UnityGameEngine.Debug;
using UnityGameEngine.ConsoleCommands;
using UnityGameEngine.LocalNotifications;
using UnityGameEngine.Utilies;
using UnityGameEngine.Scrolling;
using UnityGameEngine.Scrolling.Drawables;
using UnityGameEngine.Display;
using UnityGameEngine.Display.Scrolling;
using CrusadersGame.Defs;
using CrusadersGame.Doom;
using CrusadersGame.Effects;
using CrusadersGame.ExtEvents;
using CrusadersGame.GameScreen.Battlefield.Entities;
using CrusadersGame.GameScreen.ClassBattle;
using CrusadersGame.GameScreen.Modifier;
using CrusadersGame.GameScreen.UIComponents.Ability;
using CrusadersGame.GameScreen.UIComponents.StatsUI;
using CrusadersGame.Layouts;
using CrusadersGame.User;
using CrusadersGame.User.History.PrimaryKeys;
using CrusadersGame.VisualEffectData;
using CrusadersGame.Gen.Live;

namespace CrusadersGame.Dialogs.HeroDialog
{
    /// <summary>
    /// Shows the hero's base and ultimate attacks stacked in two rows.
    /// </summary>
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
            // hero must be non-null, since both attacks are read from it.
            this.primaryAttack.Init(hero, hero.BaseAttack, "Base");
            this.secondaryAttack.Init(hero, hero.UltimateAttack, "Ultimate");            
        }


        /// <summary>
        /// Centres both rows horizontally and pushes the ultimate row down so any spare height goes
        /// between the rows. With an item height of 40 and a height of 100, the gap h is 20 and
        /// secondary Y = primary Y + 60. A height under two item heights makes h negative and the
        /// rows overlap. primaryAttack.Y is never set here.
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
