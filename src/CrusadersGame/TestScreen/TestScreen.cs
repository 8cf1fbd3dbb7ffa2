/*
 * Screen that holds several independent visual experiments: a grid of half-transparent animated
 * sprites, a reset background that pans up after a timer, a five-layer flame breath particle
 * effect, and a pan-and-zoom map container. Only the sprite grid is built on construction;
 * TestResetBackground, TestFire and MapLoaded must be called from outside. Update forwards elapsed
 * time to the map container.
 */
using UnityGameEngine.GameScreenController;
using UnityGameEngine.Display;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.ResetScreen;
using CrusadersGame.GameScreen.VisualEffects;
using ParticleSystem = CrusadersGame.GameScreen.VisualEffects.ParticleSystem;

namespace CrusadersGame.TestScreen
{
    public class TestScreen : UnityGameEngine.GameScreenController.GameScreen
    {
        ResetBackground resetBackground;
        ParticleSystem smokeLayer;

        PanZoomContainer mapContainer = new PanZoomContainer();

        string heroGaphicName = string.Empty;

        ParticleSystem fireLayer1 = new ParticleSystem();
        ParticleSystem fireLayer2 = new ParticleSystem();
        ParticleSystem fireLayer3 = new ParticleSystem();
        ParticleSystem fireLayer4 = new ParticleSystem();

        Drawable testFireHolder = new Drawable();

        public TestScreen(Game parentGame, ScreenController screenController)
        {
            this.screenController = screenController;
            this.parentGame = parentGame;

            Init();
        }

        public void Init()
        {
            int spriteCount = 0;
            // Rows fall every 150 from 150 and columns every 250 from 100, while below the screen
            // size, so 1920 by 1080 gives 7 rows of 8, 56 sprites.
            for (int y = 150; y < Screen.height; y += 150)
            {
                for (int x = 100; x < Screen.width; x += 250)
                {
                    Drawable sprite = new Drawable(2);
                    sprite.FlattenedAlpha = true;
                    sprite.SetSequence(1, 0);
                    sprite.gotoAndPlay(0);
                    sprite.X = x;
                    sprite.Y = y;
                    sprite.Alpha = 0.5f;

                    addChild(sprite);
                    ++spriteCount;
                }
            }
        }

        public void TestResetBackground()
        {
            resetBackground = new ResetBackground();

            addChild(resetBackground);

            resetBackground.PositionBasedOnScreenSize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

            // ResetBackgroundLoaded is called when this timer, started with 10.0, runs out.
            SimpleTimer timer = new SimpleTimer(10.0f, ResetBackgroundLoaded);
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);
        }

        void ResetBackgroundLoaded()
        {
            // Pans by 30, then sets OnPanComplete to PanUpComplete, which does nothing.
            resetBackground.PanUp(30.0f);

            resetBackground.OnPanComplete = PanUpComplete;
        }

        void PanUpComplete()
        {
        }

        public void TestFire()
        {
            testFireHolder.Y = GameSettings.ScreenHeight / 2;

            // The smoke's lifetime; fire layers 1 to 4 scale it to 0.54, 0.42, 0.3 and 0.3.
            float secondsToBreathLifetime = 0.6f;

            // All five systems are configured together on the first call only. The null check on
            // smokeLayer is the only guard, so later calls reuse the existing settings.
            if(smokeLayer == null)
            {
                // Every layer shoots along +x at 1800, and only the y jitter changes: 1800 / 2.5 =
                // 720 for smoke, then 900, 600, 450 and 360 for fire layers 1 to 4.
                float fireInitialVelocity = 1800.0f;
                smokeLayer = new ParticleSystem();

                smokeLayer.SetParticleGraphic("Effect_FlameBreath_Particle5");
                smokeLayer.SpawnRate = 100.0f;
                smokeLayer.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4.0f);
                smokeLayer.InitialVelocity = new Vector2(fireInitialVelocity, 0.0f);
                smokeLayer.VelocityJitter = new Vector2(600.0f, fireInitialVelocity / 2.5f);
                smokeLayer.TimeToLive = secondsToBreathLifetime;

                // Scale keys at 0, 0.5 and 1 grow a particle from 0.2 to 3, then settle at 1; fire
                // layer 4 uses 0.2, 1.5 and 0.5 instead.
                smokeLayer.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0.0f);
                smokeLayer.ScaleLerp.Add(new Vector2(3.0f, 3.0f), 0.5f);
                smokeLayer.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 1.0f);

                // Read in the value-first order used for ScaleLerp, smoke fades in from 0 to 1 and
                // fire layer 1 fades out from 1 to 0. Fire layer 2 gets no alpha keys.
                smokeLayer.AlphaLerp.Add(0.0f, 0.0f);
                smokeLayer.AlphaLerp.Add(1.0f, 1.0f);

                fireLayer1.SetParticleGraphic("Effect_FlameBreath_Particle4");
                fireLayer1.SpawnRate = 100.0f;
                fireLayer1.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4.0f);
                fireLayer1.InitialVelocity = new Vector2(fireInitialVelocity, 0.0f);
                fireLayer1.VelocityJitter = new Vector2(600.0f, fireInitialVelocity / 2.0f);
                fireLayer1.TimeToLive = secondsToBreathLifetime * 0.9f;

                fireLayer1.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0.0f);
                fireLayer1.ScaleLerp.Add(new Vector2(3.0f, 3.0f), 0.5f);
                fireLayer1.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 1.0f);

                fireLayer1.AlphaLerp.Add(1.0f, 0.0f);
                fireLayer1.AlphaLerp.Add(0.0f, 1.0f);

                fireLayer2.SetParticleGraphic("Effect_FlameBreath_Particle3");
                fireLayer2.SpawnRate = 100.0f;
                fireLayer2.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4.0f);
                fireLayer2.InitialVelocity = new Vector2(fireInitialVelocity, 0.0f);
                fireLayer2.VelocityJitter = new Vector2(600.0f, fireInitialVelocity / 3.0f);
                fireLayer2.TimeToLive = secondsToBreathLifetime * 0.7f;

                fireLayer2.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0.0f);
                fireLayer2.ScaleLerp.Add(new Vector2(3.0f, 3.0f), 0.5f);
                fireLayer2.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 1.0f);

                fireLayer3.SetParticleGraphic("Effect_FlameBreath_Particle2copy");
                fireLayer3.SpawnRate = 100.0f;
                fireLayer3.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4.0f);
                fireLayer3.InitialVelocity = new Vector2(fireInitialVelocity, 0.0f);
                fireLayer3.VelocityJitter = new Vector2(600.0f, fireInitialVelocity / 4.0f);
                fireLayer3.TimeToLive = secondsToBreathLifetime * 0.5f;

                fireLayer3.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0.0f);
                fireLayer3.ScaleLerp.Add(new Vector2(3.0f, 3.0f), 0.5f);
                fireLayer3.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 1.0f);

                // Fire layers 3 and 4 stay at 1 until key 0.7, then fade to 0 at key 1.
                fireLayer3.AlphaLerp.Add(1.0f, 0.0f);
                fireLayer3.AlphaLerp.Add(1.0f, 0.7f);
                fireLayer3.AlphaLerp.Add(0.0f, 1.0f);

                fireLayer4.SetParticleGraphic("Effect_FlameBreath_Particle1");
                fireLayer4.SpawnRate = 100.0f;
                fireLayer4.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4.0f);
                fireLayer4.InitialVelocity = new Vector2(fireInitialVelocity, 0.0f);
                fireLayer4.VelocityJitter = new Vector2(600.0f, fireInitialVelocity / 5.0f);
                fireLayer4.TimeToLive = secondsToBreathLifetime * 0.5f;

                fireLayer4.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0.0f);
                fireLayer4.ScaleLerp.Add(new Vector2(1.5f, 1.5f), 0.5f);
                fireLayer4.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1.0f);

                fireLayer4.AlphaLerp.Add(1.0f, 0.0f);
                fireLayer4.AlphaLerp.Add(1.0f, 0.7f);
                fireLayer4.AlphaLerp.Add(0.0f, 1.0f);
            }

            // Each call adds the holder and the layers again. Every emitter goes under
            // testFireHolder, placed at half screen height, while its ParticleLayer goes directly
            // on this screen.
            this.addChild(testFireHolder);
            this.addChild(smokeLayer.ParticleLayer);
            this.testFireHolder.addChild(smokeLayer);

            this.addChild(fireLayer1.ParticleLayer);
            this.testFireHolder.addChild(fireLayer1);

            this.addChild(fireLayer2.ParticleLayer);
            this.testFireHolder.addChild(fireLayer2);

            this.addChild(fireLayer3.ParticleLayer);
            this.testFireHolder.addChild(fireLayer3);

            this.addChild(fireLayer4.ParticleLayer);
            this.testFireHolder.addChild(fireLayer4);

            smokeLayer.Activate();

            fireLayer1.Activate();

            fireLayer2.Activate();

            fireLayer3.Activate();

            fireLayer4.Activate();

            // The resulting Z values are 502 for smoke and 498, 499, 500 and 501 for fire layers 1
            // to 4.
            smokeLayer.ParticleLayer.Z = 502;

            fireLayer1.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 4;
            fireLayer2.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 3;
            fireLayer3.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 2;
            fireLayer4.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 1;

        }

        /// <summary>
        /// The map fills the screen minus margins of 200 left and right and 100 top and bottom,
        /// e.g. 1520 by 880 on 1920 by 1080, and zooms between 0.01 and 2.
        /// </summary>
        void MapLoaded(Drawable map)
        {
            mapContainer.SetContents(map);

            mapContainer.SetZoomLevels(0.01f, 2);

            mapContainer.SetSize(GameSettings.ScreenWidth - 400, GameSettings.ScreenHeight - 200);

            mapContainer.X = 200;
            mapContainer.Y = 100;
        }

        public override void Show()
        {
            base.Show();
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);

            // mapContainer receives the elapsed time from here each frame.
            mapContainer.Update(timeElapsed);
        }
    }
}
