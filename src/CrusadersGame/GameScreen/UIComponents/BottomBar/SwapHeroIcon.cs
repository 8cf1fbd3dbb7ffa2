/*
 * Seat-swap icon on a hero box. An invisible click region slightly larger than the icon takes the
 * mouse. Hovering scales the icon up and brightens an additive copy on top. A click opens a swap
 * panel above the icon on the dialog UI layer. Init attaches the icon to its parent and removes it
 * again unless the hero shares its seat with another owned hero.
 */
using System;
using UnityEngine;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.User;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using System.Linq;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class SwapHeroIcon : Drawable
	{
		public Action OnClicked;

		private const float max_icon_scale = 1.35f;
		private const float max_glow_alpha = 0.45f;

		private CrusadersGameController controller;

		private Drawable icon = new Drawable( "BottomBar_SwapIcon" );
		private Drawable glow = new Drawable( "BottomBar_SwapIcon" );

		/// <summary>
		/// Alpha-0 box sized by Layout. The icon and glow have mouse input disabled, so all events
		/// land here.
		/// </summary>
		private Drawable clickRegion = new Drawable();

		private HeroDialogSwapSeatPanel swapPanel = new HeroDialogSwapSeatPanel();
		
		private Hero hero;

		private SimpleTween scaleTween = new SimpleTween();
		private SimpleTween glowTween = new SimpleTween();

		// magic numbers plucked from click region size
		private const int click_region_grow = 3;
		private const float max_scale = 1.2f;
		private const float max_alpha = 0.15f;
		private const float tween_time = 0.1f;
        
		public SwapHeroIcon() : base()
		{
			addChild( clickRegion );
			addChild( icon );
			addChild( glow );

			clickRegion.Alpha = 0;
			icon.MouseEnabled = false;
			glow.MouseEnabled = false;

			glow.Additive = true;
			glow.Alpha = 0;

			clickRegion.Events.MouseEnter += OnMouseEnter;
			clickRegion.Events.MouseExit += OnMouseExit;
			clickRegion.Events.MouseClick += OnMouseClick;
		}

		private void OnMouseClick( Drawable e )
		{
			ShowSwapPanel();
		}

		/// <summary>
		/// Any running tweens are stopped before the opposite animation starts.
		/// </summary>
		private void OnMouseExit( Drawable e )
		{
			if ( scaleTween.Active )
			{
				scaleTween.Stop();
			}
			if ( glowTween.Active )
			{
				glowTween.Stop();
			}

			StartShrink();
		}

		private void OnMouseEnter( Drawable e )
		{
			if ( scaleTween.Active )
			{
				scaleTween.Stop();
			}
			if ( glowTween.Active )
			{
				glowTween.Stop();
			}

			StartGrow();
		}

		public void Init( CrusadersGameController controller, Hero hero, Drawable parentClip )
		{
			this.controller = controller;
			this.hero = hero;

			parentClip.addChild( this );

			// A null hero, or a seat with at most one owned hero, removes the icon that was just
			// added.
			if ( hero == null )
			{
				RemoveFromParent();
			}
			else
			{
				List<Hero> heroes = controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID( hero.Def.SeatID );
				heroes.RemoveAll( h => !h.Owned );
				
				// No other owned Hero shares this seat - remove this
				if ( heroes.Count <= 1 )
				{
					RemoveFromParent();
				}
			}
		}

		private void ShowSwapPanel()
		{
			List<Hero> heroes = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroesBySeatID( hero.Def.SeatID );
			
			DialogManager.Instance.GetUILayer().addChild( swapPanel );
			swapPanel.Show( controller, hero, heroes);
			// Centres the panel horizontally over the parent and places it 17 px above the icon,
			// then clamps it 10 px from either screen edge. With a 1000 px screen and a 300 px
			// panel computed at X 750, X becomes 690.
			swapPanel.X = ScreenX + parent.Width / 2.0f - swapPanel.Background.Width / 2.0f;
			swapPanel.Y = ScreenY - 17 - swapPanel.Background.Height;
			if ( swapPanel.X + swapPanel.Background.Width > GameSettings.ScreenWidth - 10 )
			{
				swapPanel.X = GameSettings.ScreenWidth - swapPanel.Background.Width - 10;
			}
			else if ( swapPanel.X < 10 )
			{
				swapPanel.X = 10;
			}
			swapPanel.Layout();
		}

		public void Layout( float scale )
		{
			// Scale never exceeds 1. The click region is the icon size plus 3 px on each side, and
			// the icon and glow are placed by their centres within it.
			ScaleX = ScaleY = Math.Min( 1, scale );
			clickRegion.GetSprite().SetAsBox( ( int )icon.Width + ( click_region_grow * 2 ), ( int )icon.Height + ( click_region_grow * 2 ), UnityEngine.Color.white, UnityEngine.Color.white );
			icon.X = click_region_grow + icon.Width / 2;
			icon.Y = click_region_grow + icon.Height / 2 + 2; // +2 for legibility (somehow)
			glow.X = icon.X;
			glow.Y = icon.Y;
		}

		/// <summary>
		/// Both tweens start from the current values, so hovering in and out quickly continues from
		/// where the last tween stopped. The glow copies the icon's scale on every step.
		/// </summary>
		private void StartGrow()
		{
			scaleTween.Init( f => {
				icon.ScaleX = icon.ScaleY = f;
			}, SimpleTween.EaseLinear, icon.ScaleX, max_scale, tween_time, false );
			glowTween.Init( f => {
				glow.ScaleX = glow.ScaleY = icon.ScaleX;
				glow.Alpha = f;
			}, SimpleTween.EaseLinear, glow.Alpha, max_alpha, tween_time, false );
		}

		private void StartShrink()
		{
			scaleTween.Init( f => {
				icon.ScaleX = icon.ScaleY = f;
			}, SimpleTween.EaseLinear, icon.ScaleX, 1, tween_time, false );
			glowTween.Init( f => {
				glow.ScaleX = glow.ScaleY = icon.ScaleX;
				glow.Alpha = f;
			}, SimpleTween.EaseLinear, glow.Alpha, 0, tween_time, false );
		}
	}
}
