/*
 * Previews a monster definition's animations inside a resizable box, with buttons that replay the
 * idle, walk, attack, hit and stop states. Init(def) loads the graphic and, for ranged monsters,
 * shows the shoot-frame and offset fields and fills ShootFrameString and ShootOffsetString from
 * the def. When an attack is played, SetAnimation reads those strings through ApplyShootParameters
 * and hooks a frame event, which fires projectiles toward a point 1200 px to the right. Walking
 * becomes a moving preview only after AddWalkParticles has created the dust system: a tween and a
 * repeating timer then slide the graphic and dust across CurrentWidth, which Layout sets.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using ParticleSystem = CrusadersGame.GameScreen.VisualEffects.ParticleSystem;

namespace CrusadersGame.Dialogs.Admin
{
    public class MonsterGraphicPanel : Drawable
    {
        /// <summary>
        /// Definition being previewed; while it is null SetAnimation does nothing.
        /// </summary>
        private MonsterDef currDef;
        /// <summary>
        /// Panel size from the last Layout call; the walk tween runs from x 30 to CurrentWidth.
        /// </summary>
        public int CurrentWidth;
        public int CurrentHeight;
        private CrusadersGameController controller;

        private Drawable graphic = new Drawable();
        private Drawable background = new Drawable("ContainerBox1Transparent");
        /// <summary>
        /// Buttons that the constructor styles and adds and that Layout stacks, in the order idle,
        /// walk, attack, hit, stop.
        /// </summary>
        private DrawableButton[] buttons = new DrawableButton[5];

        private DrawableButton stopButton = new DrawableButton("Button_SimpleBlue", "stop");
        private DrawableButton idleButton = new DrawableButton("Button_SimpleBlue", "idle");
        private DrawableButton walkButton = new DrawableButton("Button_SimpleBlue", "walk");
        private DrawableButton attackButton = new DrawableButton("Button_SimpleBlue", "attack");
        private DrawableButton hitButton = new DrawableButton("Button_SimpleBlue", "hit");
        private DrawableButton dieButton = new DrawableButton("Button_SimpleBlue", "die");

        private OutlineText attackParams = new OutlineText();
        private OutlineText totalFramesText = new OutlineText();
        public Drawable ShootFrameBackground = new Drawable("ContainerBox1");
        public Drawable ShootOffsetBackground = new Drawable("ContainerBox1");
        /// <summary>
        /// Editable text for the ranged shoot frame and offset; the offset is expected as "x,y" and
        /// is read each time an attack plays.
        /// </summary>
        public string ShootFrameString = string.Empty;
        public string ShootOffsetString = string.Empty;

        /// <summary>
        /// Frame index that currently carries the fire event on the attack sequence, or -1 before
        /// any has been set; it lets the old event be removed before a new one is added.
        /// </summary>
        private int lastFrameEvent = -1;
        /// <summary>
        /// Parsed shoot values; they stay at their defaults, (0,0) for the offset, until the first
        /// attack runs ApplyShootParameters.
        /// </summary>
        private int adjustedShootFrame;
        private Vector2 adjustedShootOffset;
        /// <summary>
        /// Target placed to the right of each shot; it is created on the first shot and reused
        /// afterwards.
        /// </summary>
        private Target target;

        /// <summary>
        /// Tint keyframes for the dust particles, from a brown-beige to white.
        /// </summary>
        private Color[] dustColors = new Color[]
        {
            new Color(0.8f, 0.68f, 0.58f),
            new Color(1f, 0.9f, 0.8f),
            new Color(1f, 1f, 1f)
        };
        ParticleSystem walkParticles;
        private SimpleTimer walkTimer = new SimpleTimer();
        private SimpleTween walkTween = new SimpleTween();
        /// <summary>
        /// Seconds for one walk pass; used both as the tween duration and as the timer interval.
        /// </summary>
        private const float walk_cycle_time = 2.25f;

        public MonsterGraphicPanel(CrusadersGameController controller)
        {
            this.controller = controller;

            // Semi-transparent nine-slice backdrop that ignores the mouse, so clicks reach the
            // buttons.
            background.NineRect = Drawable.DefaultNineRect;
            background.Alpha = 0.3f;
            background.MouseEnabled = false;
            addChild(background);

            addChild(attackParams);
            addChild(totalFramesText);
            addChild(ShootFrameBackground);
            addChild(ShootOffsetBackground);

            attackParams.SetText("Shoot frame:" +
                "\nOffset (x,y):",
                "Verdana12", "left", 1.6f);
            totalFramesText.SetText("/ x", "Verdana12", "left", 1f);
            ShootFrameBackground.NineRect = Drawable.DefaultNineRect;
            ShootFrameBackground.Width = 22;
            ShootFrameBackground.Height = 22;
            ShootFrameBackground.Alpha = 0.5f;
            ShootOffsetBackground.NineRect = Drawable.DefaultNineRect;
            ShootOffsetBackground.Width = 60;
            ShootOffsetBackground.Height = 22;
            ShootOffsetBackground.Alpha = 0.5f;

            addChild(graphic);
            buttons[0] = idleButton;
            buttons[1] = walkButton;
            buttons[2] = attackButton;
            buttons[3] = hitButton;
            buttons[4] = stopButton;
            foreach (var button in buttons)
            {
                button.MatchTextSize = false;
                button.UseDropShadow = true;
                button.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
                // Each button's existing label is re-set in Verdana14, keeping the text passed to
                // its constructor.
                button.SetButtonText(button.Text.GetText(), "Verdana14", "left", 1f);
                button.SetDimensions(55, 33);
                addChild(button);
            }

            // Idle and walk loop; stop, attack and hit play once and hold on their last frame.
            stopButton.OnClick = () =>
            {
                SetAnimation("stop");
            };
            idleButton.OnClick = () =>
            {
                SetAnimation("idle", true);
            };
            walkButton.OnClick = () =>
            {
                SetAnimation("walk", true);
            };
            attackButton.OnClick = () =>
            {
                SetAnimation("attack");
            };
            hitButton.OnClick = () =>
            {
                SetAnimation("hit");
            };
        }

        /// <summary>
        /// Parses the edited strings, and on any parse failure falls back to the def's own values.
        /// </summary>
        private void ApplyShootParameters()
        {
            try
            {
                adjustedShootFrame = int.Parse(ShootFrameString);
            }
            catch (System.Exception e)
            {
                adjustedShootFrame = currDef.ShootFrame;
            }
            try
            {
                string[] parts = ShootOffsetString.Split(',');
                // Text like "12,-5" gives (12, -5); "12" alone throws on parts[1], so the whole
                // offset falls back to the def, not just y.
                adjustedShootOffset = new Vector2(int.Parse(parts[0]), int.Parse(parts[1]));
            }
            catch (System.Exception)
            {
                adjustedShootOffset = new Vector2((int)currDef.ShootOffset.x, (int)currDef.ShootOffset.y);
            }
        }

        public void SetAnimation(string animation, bool loop = false)
        {
            if (currDef == null)
            {
                return;
            }
            // Walk simulation only runs once AddWalkParticles has created the particle system; any
            // other animation stops it.
            if (walkParticles != null)
            {
                if (animation != "walk")
                {
                    StopWalkSim();
                }
                else
                {
                    StartWalkSim();
                }
            }
            switch (animation)
            {
                case "idle":
                    graphic.SetSequence(currDef.AnimationFrames.Idle);
                    break;
                case "walk":
                    graphic.SetSequence(currDef.AnimationFrames.Walk);
                    break;
                case "attack":
                    // If the graphic has no sequence at that index, the current sequence is kept,
                    // and for ranged monsters the shot is still set up.
                    if (graphic.NumSequences() > currDef.AnimationFrames.Attack)
                    {
                        graphic.SetSequence(currDef.AnimationFrames.Attack);
                    }
                    if (currDef.IsRanged)
                    {
                        ApplyShootParameters();
                        // The shoot frame is capped at the last frame: with 10 frames and "15"
                        // typed, the event goes on frame 9.
                        int shootFrame = System.Math.Min(graphic.TotalFrames - 1, adjustedShootFrame);
                        if (graphic.TotalFrames == 1 ||
                            graphic.TotalFrames - 1 < shootFrame)
                        {
                            // A single-frame attack fires at once instead of waiting for a frame
                            // event.
                            AnimationFireFrame(null);
                        }
                        else
                        {
                            if (lastFrameEvent != -1)
                            {
                                // Removes the previous event first so that each attack playthrough
                                // fires only once.
                                graphic.RemoveFrameEvent(currDef.AnimationFrames.Attack, lastFrameEvent, AnimationFireFrame);
                            }
                            graphic.SetFrameEvent(currDef.AnimationFrames.Attack, shootFrame, AnimationFireFrame);
                            lastFrameEvent = shootFrame;
                        }
                    }
                    break;
                case "hit":
                    if (graphic.NumSequences() > currDef.AnimationFrames.GetHit)
                    {
                        graphic.SetSequence(currDef.AnimationFrames.GetHit);
                    }
                    break;
                case "die":
                    graphic.SetSequence(currDef.AnimationFrames.KOed);
                    break;
                // "stop" also falls here, so stopping shows idle frame 1, held still.
                default:
                    graphic.SetSequence(currDef.AnimationFrames.Idle);
                    break;
            }
            // Looping animations keep playing; the others stop at the end of their sequence.
            graphic.StopAtEnd = !loop;
            if (animation != "stop")
            {
                graphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
            }
            else
            {
                graphic.gotoAndStop(1);
            }
        }

        /// <summary>
        /// Frame-event callback; it fires as many projectiles as the attack's animation info
        /// reports for this attack, given null context arguments.
        /// </summary>
        private void AnimationFireFrame(Drawable d)
        {
            if (currDef.Attack == null)
            {
                return;
            }
            for (int i = 0; i < currDef.Attack.AnimationInfo.GetProjectileCount(currDef.Attack, null, null); ++i)
            {
                FireProjectile();
            }
        }

        public void FireProjectile()
        {
            if (currDef.Attack == null)
            {
                return;
            }
            // The X offset is subtracted, so a positive offset moves the shot origin to the left
            // of the graphic, while Y is added as is.
            int firePosX = graphic.ScreenX + (-(int)adjustedShootOffset.x);
            int firePosY = graphic.ScreenY + (int)adjustedShootOffset.y;
            if (target == null)
            {
                target = new Target();
            }
            // The target is 1200 px to the right of the fire point, at the same height.
            target.SetPosition(firePosX + 1200, firePosY);
            // Projectiles go on the game screen's UI layer, so they draw above the game scene.
            ProjectileManager.Instance.FireProjectile(controller, null, currDef.Attack.AnimationInfo.ProjectileName,
                firePosX, firePosY, controller.GameScreen.UILayer, target, AttackRangedComplete);
            // Deactivates the attack right after launching each projectile.
            currDef.Attack.Deactivate();
        }

        /// <summary>
        /// Completion callback that FireProjectile requires; nothing happens when a projectile
        /// finishes.
        /// </summary>
        private void AttackRangedComplete(Target target, Projectile projectile)
        {
        }

        /// <summary>
        /// Creates and configures the dust system only once; each call inserts its layer and
        /// emitter at the graphic's child index and activates it.
        /// </summary>
        public void AddWalkParticles()
        {
            if (walkParticles == null)
            {
                walkParticles = new ParticleSystem();
                walkParticles.SetParticleGraphic("circle_16");
                walkParticles.SpawnRate = 25;
                walkParticles.SpawnShape = ParticleSystem.GetRadiusSpawnShape(10, 1f, 1f);
                walkParticles.InitialVelocity = new Vector2(-10, -25);
                walkParticles.VelocityJitter = new Vector2(10, 10);
                walkParticles.TimeToLive = 0.85f;
                // Dust grows from 0.1 to 1 scale by a quarter of its life, then to 2 by its end,
                // and fades in to 0.075 alpha at a quarter of its life before fading out.
                walkParticles.ScaleLerp.Add(new Vector2(0.1f, 0.1f), 0f);
                walkParticles.ScaleLerp.Add(new Vector2(1f, 1f), 0.25f);
                walkParticles.ScaleLerp.Add(new Vector2(2f, 2f), 1f);
                walkParticles.AlphaLerp.Add(0f, 0f);
                walkParticles.AlphaLerp.Add(0.075f, 0.25f);
                walkParticles.AlphaLerp.Add(0f, 1f);
                walkParticles.TintLerp.Add(dustColors[0], 0f);
                walkParticles.TintLerp.Add(dustColors[1], 0.25f);
                walkParticles.TintLerp.Add(dustColors[2], 1f);
                walkParticles.RemoveDrawablesWhenDone = false;
                walkParticles.Y = 0;
            }
            // Both go in at the graphic's index, which pushes the graphic up each time, so the
            // layer and then the emitter are drawn just below it.
            addChildAt(walkParticles.ParticleLayer, getChildIndex(graphic));
            addChildAt(walkParticles, getChildIndex(graphic));
            walkParticles.Activate();
        }

        /// <summary>
        /// Any running pass is stopped, a new pass starts at once, and the repeating timer starts
        /// another every walk_cycle_time.
        /// </summary>
        private void StartWalkSim()
        {
            if (walkTimer.Active)
            {
                walkTimer.Stop();
            }
            if (walkTween.Active)
            {
                walkTween.Stop();
            }
            StartWalkTween();
            walkTimer.Start(walk_cycle_time, StartWalkTween, true);
        }

        /// <summary>
        /// Assumes walkParticles exists; SetAnimation only calls this when it does.
        /// </summary>
        private void StopWalkSim()
        {
            if (walkTimer.Active)
            {
                walkTimer.Stop();
            }
            if (walkTween.Active)
            {
                walkTween.Stop();
            }
            walkParticles.Deactivate();
            // The graphic keeps the X the tween last gave it; the particles are moved to match it,
            // and the next Layout re-centres both.
            walkParticles.X = graphic.X;
            walkParticles.Y = graphic.Y;
        }

        private void StartWalkTween()
        {
            // Each pass snaps back to x 30, then moves linearly to CurrentWidth over 2.25 s,
            // carrying the particles with it.
            graphic.X = walkParticles.X = 30;
            walkTween.Init(x =>
            {
                graphic.X = walkParticles.X = x;
            }, SimpleTween.EaseLinear, 30, CurrentWidth, walk_cycle_time, false);
        }

        public void Init(MonsterDef def)
        {
            currDef = def;
            // A null def shows graphic 1 and leaves currDef null, so the animation buttons do
            // nothing.
            if (def == null)
            {
                graphic.LoadFromGraphicID(1);
                return;
            }
            // Ranged-only widgets are always removed first, then re-added only for ranged defs, so
            // switching to a melee monster hides them.
            removeChild(attackParams);
            removeChild(totalFramesText);
            removeChild(ShootFrameBackground);
            removeChild(ShootOffsetBackground);
            if (def.IsRanged)
            {
                addChild(attackParams);
                addChild(totalFramesText);
                addChild(ShootFrameBackground);
                addChild(ShootOffsetBackground);
            }
            ShootFrameString = string.Empty;
            ShootOffsetString = string.Empty;
            if (def.IsRanged)
            {
                ShootFrameString = def.ShootFrame.ToString();
                // Offset components are truncated to int: (12.7, -3.2) becomes "12,-3".
                ShootOffsetString = string.Empty + (int)def.ShootOffset.x + "," + (int)def.ShootOffset.y;
            }
            graphic.LoadFromGraphicID(def.Graphic);
            if (def.IsRanged)
            {
                // The attack sequence is selected only to read its frame count; a 12-frame attack
                // shows "/11", the highest index the shoot frame can use.
                graphic.SetSequence(def.AnimationFrames.Attack);
                totalFramesText.SetText("/" + (graphic.TotalFrames - 1), "Verdana12", "left", 1f);
            }
            // Ends in a looping idle animation, which also replaces the attack sequence selected
            // above.
            SetAnimation("idle", true);
        }

        public void Layout(int width, int height)
        {
            CurrentWidth = width;
            CurrentHeight = height;
            background.Width = width;
            background.Height = height;
            
            // The graphic sits 25 px right of centre, with its Y 20 px above the panel's bottom
            // edge.
            graphic.X = width / 2 + 25;
            graphic.Y = height - 20;
            // walkParticles exists only once AddWalkParticles has run.
            if (walkParticles != null)
            {
                walkParticles.X = graphic.X;
                walkParticles.Y = graphic.Y;
            }

            attackParams.X = 7;
            attackParams.Y = 5;
            ShootFrameBackground.X = attackParams.X + attackParams.TextWidth + 4;
            ShootOffsetBackground.X = ShootFrameBackground.X;
            ShootFrameBackground.Y = attackParams.Y;
            // The offset box is aligned to the bottom of the two-line label, raised 8 px.
            ShootOffsetBackground.Y = attackParams.Y + attackParams.TextHeight - ShootOffsetBackground.Height - 8;
            totalFramesText.X = ShootFrameBackground.X + ShootFrameBackground.Width + 2;
            // Centres the frame-count text vertically on the frame box.
            totalFramesText.Y = ShootFrameBackground.Y + (ShootFrameBackground.Height - totalFramesText.TextHeight) / 2;

            float yPos = height - 6;
            foreach (var button in buttons)
            {
                // Buttons stack upward from 6 px above the bottom; steps of Height - 2 (31 for the
                // 33 px buttons) make neighbours overlap by 2 px.
                yPos -= button.Height - 2;
                button.X = 5;
                button.Y = yPos;
            }
        }
    }
}
