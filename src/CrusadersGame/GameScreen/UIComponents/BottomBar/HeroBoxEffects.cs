/*
 * Draws the highlight outline, upgrade glow, level-up flash and rising-arrow effects that sit on a
 * hero box in the bottom bar. Layout sizes every effect from the box dimensions, and the
 * Add/Remove pairs attach or detach each effect as a child. Tweens drive the alpha animations.
 * UpgradeGlow restarts itself with its values swapped, so it keeps pulsing. LevelUpGlow chains a
 * short fade-in into DimLevelUpGlow, and a timer then runs LevelUpFlareComplete. While the upgrade
 * glow or the level-up effect is shown, each raises the unbakeable-components count once, guarded
 * by its own flag, and lowers it once when it is removed.
 */
using UnityEngine;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroBoxEffects : Drawable
	{
		private CrusadersGameController controller;
	
		private Drawable upgradeBottomGlow = new Drawable();
		/// <summary>
		/// Set while the upgrade glow holds one unbakeable-component count, so repeated Add or
		/// Remove calls count it only once.
		/// </summary>
		private bool UpgradeGlowMarked = false;

		private UniformScaledGraphic upgradePortraitGlow = new UniformScaledGraphic( "HeroContainerTop_UpgradeGlow", 128, 128, 1.0f );
    
		private Drawable upgradeOutline = new Drawable( "BottomBar_UpgradeHighlight" );
		private Drawable highlightOutline = new Drawable( "BottomBar_HeroContainerTopHighlighted" );
		private Drawable levelUpOutline = new Drawable( "BottomBar_LevelUpHighlight" );
  
		/// <summary>
		/// The same guard as UpgradeGlowMarked, applied to the level-up effect.
		/// </summary>
		private bool levelUpGlowMarked = false;
		private UniformScaledGraphic levelUpGlow = new UniformScaledGraphic( "HeroContainerTop_LevelUpGlow", 128, 128, 1.0f );
		private Drawable levelUpFlare = new Drawable( "LevelUpFlarePortrait" );

		private ParticleSystem arrows = new ParticleSystem();

		private SimpleTween upgradeGlowTween = new SimpleTween();
		private SimpleTween levelUpGlowTween = new SimpleTween();
		/// <summary>
		/// Holds back removal of the level-up effects for one second while the flare plays.
		/// LevelUpGlow stops it when a new level-up restarts the effect.
		/// </summary>
		private SimpleTimer levelUpFlareStopTimer = new SimpleTimer();
  
		/// <summary>
		/// Arrow sprite size in pixels, which Layout uses to keep spawned arrows inside the box.
		/// </summary>
		private int widthOfArrowGraphic = 14;
		private int heightOfArrowGraphic = 19;
  
		public HeroBoxEffects( CrusadersGameController controller ) : base()
		{
			this.controller = controller;

			upgradeBottomGlow.MouseEnabled = false;
			upgradeBottomGlow.MouseChildren = false;
			upgradePortraitGlow.MouseEnabled = false;
			upgradePortraitGlow.MouseChildren = false;
      
			levelUpGlow.MouseEnabled = false;
			levelUpFlare.MouseEnabled = false;
			
			// All three outlines share the same slice rect and a default size of 313x84 until
			// Layout resizes them.
			Drawable[] outlines = new Drawable[] { upgradeOutline, highlightOutline, levelUpOutline };
			foreach ( Drawable outline in outlines )
			{
				outline.NineRect = new Rect( 0.2f, 0.2f, 0.8f, 0.8f );
				outline.Width = 313;
				outline.Height = 84;
				outline.MouseEnabled = false;
			}
		}

		public void Layout( int width, int height, int xOffset, int yOffset )
		{
			// The outlines nest outward: the highlight sits 1 px outside the box, and the upgrade
			// and level-up outlines sit 1 px further out. For width 320 and xOffset 10, the
			// highlight is 312 wide and the other two are 314.
			highlightOutline.X = -1;
			highlightOutline.Y = -1;
			highlightOutline.Width = width - xOffset + 2;
			highlightOutline.Height = height - yOffset + 2;
			upgradeOutline.X = highlightOutline.X - 1;
			upgradeOutline.Y = highlightOutline.Y - 1;
			upgradeOutline.Width = highlightOutline.Width + 2;
			upgradeOutline.Height = highlightOutline.Height + 2;
			levelUpOutline.X = upgradeOutline.X;
			levelUpOutline.Y = upgradeOutline.Y;
			levelUpOutline.Width = upgradeOutline.Width;
			levelUpOutline.Height = upgradeOutline.Height;
      
			// Both glows fill the area inside the highlight outline, which is width - xOffset
			// wide.
			upgradePortraitGlow.SetSize( ( int )highlightOutline.Width - 2, height - yOffset );
			upgradeBottomGlow.GetSprite().SetAsBox( ( int )highlightOutline.Width - 2, height - yOffset, UIConstants.ButtonColors.Green, Color.clear );
      
			levelUpGlow.SetSize( ( int )highlightOutline.Width - 2, height - yOffset );
			
			levelUpFlare.ScaleX = ( width - xOffset + 4 ) / 42.0f;
			levelUpFlare.ScaleY = ( height - yOffset ) / 40.0f;
      
			// Arrows spawn in a 5 px tall strip placed arrow-height plus 10 px above the bottom.
			// The strip is narrowed by the arrow width so the sprites stay within the box.
			arrows.Y = height - heightOfArrowGraphic - 10;
			arrows.SpawnShape = ParticleSystem.GetBoxSpawnShape( new Rect( 0, 0, width - xOffset - widthOfArrowGraphic, 5 ) );
			
		}
		
		public void AddUpgradeGlow()
		{
			if ( !UpgradeGlowMarked )
			{
				UpgradeGlowMarked = true;
				IncrementUnbakeableComponents();
			}

			addChild( upgradeBottomGlow );
			addChild( upgradePortraitGlow );
			addChild( upgradeOutline );
		}
		
		public void RemoveUpgradeGlow()
		{
			removeChild( upgradeBottomGlow );
			removeChild( upgradePortraitGlow );
			removeChild( upgradeOutline );

			// Stopping the tween also ends the UpgradeGlow pulse, because the restart only happens
			// from OnFinish.
			upgradeGlowTween.Stop();
			
			arrows.Deactivate();
			
			if ( UpgradeGlowMarked )
			{
				UpgradeGlowMarked = false;
				DecrementUnbakeableComponents();
			}
		}

		public void AddHighlightOutline()
		{
			addChildAt( highlightOutline, 0 );
		}
		
		public void RemoveHighlightOutline()
		{
			removeChild( highlightOutline );
		}

		/// <summary>
		/// Fades the upgrade glows from start to end over one second. OnFinish then calls this
		/// method with the values swapped, so the glow pulses until RemoveUpgradeGlow stops the
		/// tween. The outline alpha follows only the tween callback, not the jump to start.
		/// </summary>
		public void UpgradeGlow( int start, int end )
		{
			upgradeGlowTween.Stop();
	  
			upgradeBottomGlow.Alpha = start;
			upgradePortraitGlow.Alpha = start;

			// TimeScale is the inverse of the game's current speed multiplier; a multiplier of 2
			// gives 0.5.
			upgradeGlowTween.TimeScale = 1.0f / controller.Game.CurrentTimeScaleMultiplier;
			upgradeGlowTween.OnFinish = delegate { UpgradeGlow( end, start ); };
			upgradeGlowTween.Init(
				delegate( float a )
				{
					upgradeBottomGlow.Alpha = upgradePortraitGlow.Alpha = upgradeOutline.Alpha = a;
				},
				SimpleTween.EaseLinear,
				start, end,
				1.0f,
				false );
		}
		
		/// <summary>
		/// Calling this again while the effect runs resets both alphas to 0 and stops the pending
		/// removal timer, so the effect starts over instead of being cleared partway through.
		/// </summary>
		public void LevelUpGlow()
		{
			if ( !levelUpGlowMarked )
			{
				levelUpGlowMarked = true;
				IncrementUnbakeableComponents();
			}

			levelUpGlow.Alpha = 0.0f;
			levelUpOutline.Alpha = 0.0f;

			// Each addChildAt at index 0 puts the item at the bottom. The outline therefore ends
			// up lowest, then the glow, then the flare, all beneath the box's other children.
			addChildAt( levelUpFlare, 0 );
			addChildAt( levelUpGlow, 0 );
			addChildAt( levelUpOutline, 0 );

			levelUpFlareStopTimer.Stop();

			levelUpGlowTween.Stop();
	  
			levelUpGlowTween.TimeScale = 1.0f / controller.Game.CurrentTimeScaleMultiplier;
			// Fades in over 0.1 s. The outline runs at twice the glow's alpha, clamped to 1: glow
			// 0.3 gives outline 0.6, and the outline is fully shown from glow 0.5 onward.
			levelUpGlowTween.Init(
				delegate( float a ) { levelUpGlow.Alpha = a; levelUpOutline.Alpha = Mathf.Clamp01( a * 2.0f ); },
				SimpleTween.EaseLinear,
				levelUpGlow.Alpha, 1,
				0.1f,
				false );
			// Assigned after Init. When the fade-in ends, DimLevelUpGlow reuses the same tween.
			levelUpGlowTween.OnFinish = DimLevelUpGlow;
		}

		/// <summary>
		/// Fades the glow and outline back to 0 over one second while the flare animation plays
		/// once. It also starts a one-second timer that clears all three effects.
		/// </summary>
		private void DimLevelUpGlow()
		{
			levelUpGlowTween.Stop();

			levelUpGlowTween.TimeScale = 1.0f / controller.Game.CurrentTimeScaleMultiplier;
			levelUpGlowTween.Init(
				delegate( float a ) { levelUpGlow.Alpha = a; levelUpOutline.Alpha = Mathf.Clamp01( a * 2.0f ); },
				SimpleTween.EaseLinear,
				levelUpGlow.Alpha, 0,
				1.0f,
				false );
			
			levelUpFlare.gotoAndPlay( 0, Drawable.PlayMode.Forwards );
			levelUpFlare.StopAtEnd = true;

			levelUpFlareStopTimer.Start( 1.0f, delegate { LevelUpFlareComplete(); }, false );
			
		}

		private void LevelUpFlareComplete()
		{
			// Rewinds the flare to frame 0 so the next level-up plays it from the start.
			levelUpFlare.gotoAndStop( 0 );

			removeChild( levelUpGlow );
			removeChild( levelUpOutline );
			removeChild( levelUpFlare );

			if ( levelUpGlowMarked )
			{
				levelUpGlowMarked = false;
				DecrementUnbakeableComponents();
			}
		}

		/// <summary>
		/// Configures the arrow particles' graphic, spawn rate, velocity and jitter, lifetime,
		/// alpha curve and scale. AddArrows then places and activates the arrows.
		/// </summary>
		public void SetupArrows()
		{
			arrows.SetParticleGraphic( "BottomBar_UpgradeArrow" );
			arrows.SpawnRate = 2.0f;
			arrows.InitialVelocity = new Vector2( 0, -30 );
			arrows.VelocityJitter = new Vector2( 0, 10 );
			arrows.TimeToLive = 3.0f;
			arrows.AlphaJitter = 0.2f;
			arrows.AlphaLerp = new FloatLerpSet();
			arrows.AlphaLerp.Add( 0.0f, 0.0f );
			arrows.AlphaLerp.Add( 0.9f, 0.1f );
			arrows.AlphaLerp.Add( 0.0f, 1.0f );
			arrows.ScaleJitter = 0.3f;
			arrows.BaseScaleX = 0.8f;
			arrows.BaseScaleY = 0.8f;
			arrows.ParticleLayer.Additive = true;

		}
		
		/// <summary>
		/// Puts the particle layer and the emitter beneath all other children. RemoveUpgradeGlow
		/// deactivates the arrows but leaves both attached.
		/// </summary>
		public void AddArrows()
		{
			addChildAt( arrows.ParticleLayer, 0 );
			addChildAt( arrows, 0 );

			arrows.ParticleLayer.MouseEnabled = false;
			arrows.ParticleLayer.MouseChildren = false;
		
			arrows.Activate( 0 );
		}
	}
}
