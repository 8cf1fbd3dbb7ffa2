/*
 * Fires a chromatic orb of a randomly picked colour, whose index selects matching cast,
 * projectile, hit and tint entries from parallel static lists. When the firing source is a hero
 * with a dhadius_stacking_damage_buff effect key, Go counts consecutive same-colour orbs on that
 * effect, stores the colour in the key's data, and computes a damage multiplier that Impact passes
 * to DamageCallback. Go plays the cast animation, and a frame event on frame 24 starts the flight.
 * Impact then adds one hero overlay per stack level and tints the overlays to the orb colour. A
 * static, once-only slot listener re-tints overlays when a tracked hero changes slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using Object = System.Object;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
    public class RandomChromaticOrbs : Projectile
    {
        protected Drawable castGraphic = new Drawable();
        /// <summary>
        /// Colour index, 0 blue, 1 red, 2 green, matching the order of the lists below; picked at
        /// random in each Go.
        /// </summary>
        protected int type;
        protected int currentCount;

        private float prevVal;

        /// <summary>
        /// Reset to 1 at the start of every Go, so orbs from sources without the stacking key pass
        /// a multiplier of 1.
        /// </summary>
        protected double dhadiusStackingMultiplier = 1;

        public static readonly List<string> CastGraphicNames = new List<string>
        {
            "Effect_ChromaticOrbBlue_Casting",
            "Effect_ChromaticOrbRed_Casting",
            "Effect_ChromaticOrbGreen_Casting"
        };

        public static readonly List<string> HitGraphicNames = new List<string>
        {
            "Effect_ChromaticOrbBlue_Hit",
            "Effect_ChromaticOrbRed_Hit",
            "Effect_ChromaticOrbGreen_Hit"
        };

        public static readonly List<string> ProjectileGraphicNames = new List<string>
        {
            "Effect_ChromaticOrbBlue_Projectile",
            "Effect_ChromaticOrbRed_Projectile",
            "Effect_ChromaticOrbGreen_Projectile"
        };

        public static readonly List<string> StackingHeroOverlays = new List<string>
        {
            "Effect_ChromaticPowerRed1",
            "Effect_ChromaticPowerRed2",
            "Effect_ChromaticPowerRed3"
        };

        public static readonly List<Color> StackingOverlayColors = new List<Color>
        {
            new Color(69.0f/255.0f, 109.0f/255.0f, 1.0f), // blue
            new Color(234.0f/255.0f, 0.0f, 0.0f),  // red
            new Color(79.0f/255.0f, 211.0f/255.0f, 24.0f/255.0f) // green
        };

        /// <summary>
        /// Static, so only the first impact that adds overlays subscribes HeroSlotChanged, bound to
        /// that instance; heroesWithOverlays collects hero IDs from every instance.
        /// </summary>
        protected static bool setHeroSlotListener = false;
        protected static HashSet<int> heroesWithOverlays = new HashSet<int>();
        private CrusadersGame.GameScreen.VisualEffects.ParticleSystem smokeTrail = new CrusadersGame.GameScreen.VisualEffects.ParticleSystem();

        public RandomChromaticOrbs()
        {
            Speed = 1200;
            projectileGraphic = new Drawable();
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            dhadiusStackingMultiplier = 1;

            //randomize orb type
            type = UnityGameEngine.Utilities.Utils.GetRandom(0, 3);

            // Stacking applies only when a key exists and its parent effect has an owner hero.
            // lastType stays -1 when no last_orb is stored, so the first orb always resets Count
            // to 0. Example: blue, blue, blue, red gives counts 0, 1, 2, 0.
            var dhadiusStackKey = GetDhadiusStackEffectKey();
            if (dhadiusStackKey != null && dhadiusStackKey.ParentEffect.Owner != null)
            {
                var effect = dhadiusStackKey.ParentEffect;
                var hero = effect.Owner;

                //track the type of last orb
                int lastType = -1;
                if (dhadiusStackKey.Data.ContainsKey("last_orb"))
                {
                    lastType = SafeRead.Int(dhadiusStackKey.Data, "last_orb");
                }

                //reset count stacking if a different color of orb is used
                if (lastType != type)
                {
                    effect.Count = 0;
                }
                else
                {
                    effect.Count += 1;
                }

                // currentCount is kept for Impact, which shows overlays 0 through currentCount;
                // the multiplier below combines the key's value multiplicatively onto a base of 1
                // for this hero.
                currentCount = effect.Count;

                //store new orb value
                dhadiusStackKey.Data["last_orb"] = type;

                //calculate modifier
                dhadiusStackingMultiplier = dhadiusStackKey.GetEffectKeyValue(
                    1,
                    new EffectKeyQueryParams(controller),
                                             EffectKeyCombineMode.Multiplicative, hero);

                //on start of a chain, reset the effects on the hero
                if (currentCount == 0)
                {
                    // Starting a new chain removes any of the three stack overlays left from the
                    // previous chain; Impact then re-adds overlay 0.
                    for (int i = 0; i < StackingHeroOverlays.Count; i++)
                    {
                        var graphic = GraphicFactory.Instance.GetGraphicDefByName(StackingHeroOverlays[i]);
                        var existingGraphic = hero.OverlayGraphics.FirstOrDefault(o => o.Def != null && o.Def.Name == StackingHeroOverlays[i]);
                        if (existingGraphic != null)
                        {
                            hero.RemoveOverlayGraphic(new Hero.OverlaySource
                            {
                                Graphic = existingGraphic.Def,
                                ShowFlags = existingGraphic.ShowFlags
                            });
                        }
                    }
                }

                // The event gets the 1-based stack size, so the first orb of a chain reports 1.
                var ability = Source.GetThisAs<AttackDef>();
                if (ability != null)
                    controller.ActiveCampaignData.EventDispatcher.FireRandomOrbStackCount(ability, currentCount + 1);
            }

            this.parentClip = parentClip;
            this.controller = controller;
            OnDone = onDone;
            this.target = target;

            // Flight starts 100 to the right of the projectile's own position and ends at the
            // target plus its offsets; Flip is set when the orb travels leftward.
            startPos = new UnityEngine.Vector2(X + 100, Y);
            targetPos = new UnityEngine.Vector2(target.X + targetOffsetX, target.Y + targetOffsetY);

            Flip = startPos.x > targetPos.x;
            parentClip.addChild(this);

            ImpactGraphicName = HitGraphicNames[type];
            projectileGraphic.LoadFromGraphicName(ProjectileGraphicNames[type]);

            castGraphic.LoadFromGraphicName(CastGraphicNames[type]);
            castGraphic.Y = 54;
            castGraphic.X = -23;
            castGraphic.StopAtEnd = true;
            castGraphic.gotoAndPlay();
            // The projectile graphic is detached below and only reattached by AddProjectile when
            // the cast animation reaches frame 24, so the orb is shown only once that frame plays.
            castGraphic.SetFrameEvent(0, 24, AddProjectile);
            addChild(castGraphic);
            removeChild(projectileGraphic);
            Z = Y + 100;
            Debug.Log("projectile:" + (castGraphic.X + X) + " " + (castGraphic.Y + Y));

            prevVal = 0;
        }

        /// <summary>
        /// Tints each stack overlay currently on the hero, if its slot has a drawable for it, with
        /// the current orb colour scaled by 1.5 at 0.7 alpha. Example: blue (0.27, 0.43, 1.0)
        /// becomes about (0.41, 0.64, 1.5).
        /// </summary>
        private void TintHeroOverlays(Hero hero)
        {
            //if the overlays are on the hero, tint them to the right color
            for (int i = 0; i < StackingHeroOverlays.Count; i++)
            {
                var graphic = GraphicFactory.Instance.GetGraphicDefByName(StackingHeroOverlays[i]);
                var existingGraphic =
                    hero.OverlayGraphics.FirstOrDefault(
                        o => o.Def != null && o.Def.Name == StackingHeroOverlays[i]);
                if (existingGraphic != null)
                {
                    if (hero.Slot != null)
                    {
                        var existingDrawable = hero.Slot.GetDrawableForOverlayDef(graphic);
                        if (existingDrawable != null)
                        {
                            var color = StackingOverlayColors[type];
                            existingDrawable.Tint = new Color(color.r * 1.5f, color.g * 1.5f, color.b * 1.5f);
                            existingDrawable.Alpha = 0.7f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Re-tints only heroes that are not benched and whose ID was recorded by Impact, using
        /// this instance's current type.
        /// </summary>
        private void HeroSlotChanged(ActiveCampaignData e, Hero hero)
        {
            if (!hero.Benched && heroesWithOverlays.Contains(hero.Def.ID))
            {
                TintHeroOverlays(hero);
            }
        }

        protected void AddProjectile(Drawable d)
        {
            // Flight time is distance over speed: 600 pixels at speed 1200 takes 0.5 seconds, with
            // the tween running from 0 to 1 over that time.
            timeToTarget = (targetPos - startPos).magnitude / speed;
            moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget);
            moveTween.OnFinish = MoveComplete;
            addChild(projectileGraphic);
            projectileGraphic.gotoAndPlay();
        }

        protected override void UpdateMove(float val)
        {
            // Scale grows linearly from 1 at launch to 2 on arrival.
            base.UpdateMove(val);
            var test = 1f + val;
            projectileGraphic.ScaleY = test;
            projectileGraphic.ScaleX = test;
            prevVal = val;
        }

        protected EffectKey GetDhadiusStackEffectKey()
        {
            // The source must resolve both as an AttackDef and as a Hero; only the first
            // dhadius_stacking_damage_buff key on the hero is used.
            var source = Source.GetThisAs<AttackDef>();
            var hero = Source.GetThisAs<Hero>();
            if (source != null && hero != null)
            {
                var key = hero.EffectKeys.GetEffectsByKey("dhadius_stacking_damage_buff").FirstOrDefault();
                if (key != null)
                    return key;
            }
            return null;
        }

        protected override void Impact()
        {
            // The stacking multiplier computed in Go is passed as the damage factor.
            if (DamageCallback != null)
                DamageCallback(target, (float)dhadiusStackingMultiplier, this);
            target.AddHitEffect();
            DoImpactGraphic();

            var dhadiusStackKey = GetDhadiusStackEffectKey();
            if (dhadiusStackKey != null && dhadiusStackKey.ParentEffect.Owner != null)
            {
                var effect = dhadiusStackKey.ParentEffect;
                var hero = effect.Owner;
                for (int i = 0; i < StackingHeroOverlays.Count; i++)
                {
                    var graphic = GraphicFactory.Instance.GetGraphicDefByName(StackingHeroOverlays[i]);
                    var existingGraphic = hero.OverlayGraphics.FirstOrDefault(o => o.Def != null && o.Def.Name == StackingHeroOverlays[i]);

                    // Overlay i is shown for every stack level up to currentCount, so a count of 1
                    // shows the first two; counts of 2 or more show all three, since the loop
                    // stops at the list length.
                    if (i <= currentCount)
                    {
                        if (existingGraphic == null)
                        {
                            hero.AddOverlayGraphic(
                                new Hero.OverlaySource
                                {
                                    Graphic = GraphicFactory.Instance.GetGraphicDefByName(StackingHeroOverlays[i]),
                                    ShowFlags = Hero.OverlayShowFlags.Hero
                                },
                                10.0f, -90.0f, false, false, 0.0f);
                        }

                        //setup the heroslotchanged listener
                        if (!setHeroSlotListener)
                        {
                            setHeroSlotListener = true;
                            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChanged;
                        }
                        heroesWithOverlays.Add(hero.Def.ID);
                    }
                }

                // Tinting runs after overlays are added, so newly added ones get this orb's
                // colour.
                TintHeroOverlays(hero);
            }
        }

        /// <summary>
        /// Left empty, so no trail is added for this projectile.
        /// </summary>
        protected override void AddTrail()
        {
        }
    }
}
