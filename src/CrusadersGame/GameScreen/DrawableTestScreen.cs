/*
 * A test screen that fills itself with wandering sprites drawn on a pseudo-3D floor over a white
 * background. Each particle walks in floor coordinates between -500 and 500 on both axes. Its
 * screen position, scale and Z come from its floor y, so farther particles are drawn smaller and
 * higher up. Update moves every particle and tops the list up towards 200.
 */
namespace CrusadersGame.GameScreen
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GameScreenController;
    using UnityGameEngine.Utilities;

    public class DrawableTestScreen : GameScreen
    {
        int width = 0;
        int height = 0;
        List<TestParticle> particles = new List<TestParticle>();
        Drawable bg = new Drawable();

        public DrawableTestScreen(Game parentGame, ScreenController screenController)
        {
            this.screenController = screenController;
            this.parentGame = parentGame;
            ContainerSortMode = Drawable.SortMode.Z;
            DelayedZUpdateContainer = true;
            // The background gets a very low Z so that the Z-sorted container places it behind
            // every particle.
            bg.Z = -999999;
            addChild(bg);
        }

        public override void Show()
        {
            base.Show();
            Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
            for (var i = 0; i < particles.Count; ++i) {
                particles[i].UpdateParticle(timeElapsed);
            }
            bool add = false;
            // The bound is checked again as particles.Count grows, so each frame adds about half
            // the shortfall: 100, then 50, 25, 13, 6, 3, 2 and 1, which reaches 200 after eight
            // frames.
            for (var i = 0; i < Math.Min(200, 200 - particles.Count); i++)
            {
                var particle = new TestParticle();
                addChild(particle);
                particles.Add(particle);
                add = true;
            }
            if (add)
            {
                Debug.LogError("NUM PARTICLES: " + particles.Count);
            }
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);
            this.width = width;
            this.height = height;
            bg.GetSprite().SetAsBox(width, height, Color.white, Color.white);
        }

        class TestParticle : Drawable
        {
            float speed;

            /// <summary>
            /// One of these eight colours is picked per particle, then each channel is shifted by
            /// up to ±0.2.
            /// </summary>
            static Color[] colors = new Color[] { Color.green, Color.red, Color.yellow, Color.magenta, Color.black, Color.blue, Color.cyan, Color.gray };

            Drawable shadow = new Drawable("BuffDropdown_BuffIcon");
            Drawable particle = new Drawable("Icon_Settings");

            Vector2 loc = new Vector2();
            Vector2 target = new Vector2();

            public TestParticle() : base()
            {
                MouseEnabled = false;
                MouseChildren = false;

                particle.ScaleX = particle.ScaleY = 1f;
                shadow.ScaleX = particle.ScaleX;
                // The shadow is squashed to 20% height and sits at the base, with the icon raised
                // 40 above it.
                shadow.ScaleY = particle.ScaleY * 0.2f;

                
                var color = colors[(int)Math.Floor(Utils.RandomDouble() * colors.Length)];
                particle.Tint = new Color(color.r + 0.2f - (float)Utils.RandomDouble() * 0.4f, color.g + 0.2f - (float)Utils.RandomDouble() * 0.4f, color.b + 0.2f - (float)Utils.RandomDouble() * 0.4f);
                particle.Y = -40;
                addChild(particle);

                shadow.Tint = Color.black;
                shadow.Alpha = 0.26f;
                addChild(shadow);

                loc = PickRandomLocation();
                target = PickRandomLocation();

                // Floor units per second, from 40 to 90.
                speed = 40 + (float)Utils.RandomDouble() * 50;

                // A zero time step places the sprite without moving it.
                UpdateParticle(0);
            }

            static float factor(float y)
            {
                // Maps floor y from -500 to 500 onto a scale from 1 down to 0.5; y = 0 gives 0.75.
                return 1 - (y + 500) / (2000);
            }

            static Vector2 transform(float x, float y, float height)
            {
                float f = factor(y);
                // x is scaled around the screen centre. With height -500, y = -500 gives screen Y
                // 500 and y = 500 gives 250.
                return new Vector2(GameSettings.ScreenWidth * 0.5f + x * f, -height * f);
            }


            public void UpdateParticle(float timeElapsed)
            {
                float factor = TestParticle.factor(loc.y);
                Vector2 pos = TestParticle.transform(loc.x, loc.y, -500);
                X = pos.x;
                Y = pos.y;
                // Z is the negative of floor y, so nearer particles (lower y) get a larger Z.
                Z = -loc.y;
                ScaleX = ScaleY = factor;

                Vector2 dir = target - loc;
                // Once the particle is within 0.001 of its target it picks a new one and stays
                // still for that frame.
                if (dir.magnitude < 0.001f)
                {
                    target = PickRandomLocation();
                }
                else
                {
                    float amount = speed * timeElapsed;
                    // The step is capped at speed × time, and the last partial step lands exactly
                    // on the target.
                    if (dir.magnitude > amount)
                    {
                        dir = dir.normalized * amount;
                    }
                    loc += dir;
                }
            }
      

            Vector2 PickRandomLocation()
            {
                return new Vector2(-500 + (float)Utils.RandomDouble() * 1000, -500 + (float)Utils.RandomDouble() * 1000);
            }
        }
    }
}
