/*
 * Emits, animates and recycles sprite particles. Once Activate registers Update with the frame
 * manager, each frame advances every live particle and its effectors. It removes particles that
 * outlive TimeToLive, leave LiveArea or end their animation, and while RunAuto is on it spawns new
 * ones at SpawnRate scaled by a global percentage. A spawn picks a point from SpawnShape, a
 * weighted random graphic and a pooled Particle, then hands that particle the system's shared lerp
 * sets. Finish spawners are other systems given a new particle wherever one of this system's
 * particles dies by age or animation end. After Deactivate, the system tears itself down once its
 * last particle is gone.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class ParticleSystem : Drawable
    {
        /// <summary>
        /// Read once when the type initializes. The spawn interval divides by it, so 50 percent
        /// with SpawnRate 50 gives 25 spawns a second, and 0 percent makes the interval infinite so
        /// automatic spawning stops.
        /// </summary>
        public static float ParticlesChanceOfSpawning = (GameSettings.PercentOfParticlesSpawned / 100.0f);

        /// <summary>
        /// Set only when a layer getter creates its own layer; only owned layers are removed at
        /// teardown and give new particles a random Z.
        /// </summary>
        bool ownsParticleLayer = false;
        bool ownsUnderLayer = false;
        private Drawable particleLayer;
        private Drawable underLayer;
        public bool UseUnderLayerForNegativeYJitter = false;

        /// <summary>
        /// One pool per graphic name; a removed particle goes back to the pool keyed by its
        /// GraphicName.
        /// </summary>
        Dictionary<string, ObjectPool<Particle, string>> particlePools = new Dictionary<string, ObjectPool<Particle, string>>();
        List<Particle> particles = new List<Particle>();

        public float ActiveTime = 0.0f;
        public float ActiveTimeLimit;

        public delegate Vector2 SpawnShapeFunction();
        public SpawnShapeFunction SpawnShape;

        public struct EmitterAngleRangeInfo
        {
            public float MinAngle;
            public float MaxAngle;
            public float Velocity;
            public float VelocityJitter;
        }

        public EmitterAngleRangeInfo? EmitterAngleRange = null;

        public float VelocityDamp = 0;

        //Deprecated lifetime, use Lifetime instead
        float timeToLive = 1;
        /// <summary>
        /// Values above zero also become Lifetime; zero or less turns off age-based removal in
        /// Update and leaves Lifetime as it was.
        /// </summary>
        public float TimeToLive { get { return timeToLive; } set {
            timeToLive = value;
            if (value > 0)
            {
                Lifetime = value;
            }
        } }
        /// <summary>
        /// Used only as the divisor for each particle's lerp ratio, not for removal.
        /// </summary>
        public float Lifetime = 1;

        public float InitialRotation = 0;
        public float RotationJitter = 0;
        public float ScaleJitter = 0;
        public float AlphaJitter = 0;

        public float? SortDepth = null;

        public bool SortFromPosition = false;

        public bool RunAuto = true;
        public float SpawnRate = 50;

        public Vector2 InitialVelocity = new Vector2(0, -5);
        public Vector2 VelocityJitter = new Vector2(1, 1);

        public List<ParticleEffector> ParticleEffectors = new List<ParticleEffector>();

        public Vector2LerpSet PositionOffsetLerp = new Vector2LerpSet();
        public Vector2LerpSet ScaleLerp = new Vector2LerpSet();
        public ColorLerpSet TintLerp = new ColorLerpSet();
        public FloatLerpSet AlphaLerp = new FloatLerpSet();
        public FloatLerpSet RotationLerp = new FloatLerpSet();
        public Vector2LerpSet AccelerationLerp = new Vector2LerpSet();
        public Vector2LerpSet ExtraVelocityLerp = new Vector2LerpSet();

        public float BaseScaleX = 1;
        public float BaseScaleY = 1;

        /// <summary>
        /// Uniform over a disc: the square root of the random value spreads points evenly by area,
        /// for example radius 10 and a draw of 0.25 gives distance 5, then x and y are stretched by
        /// the scales.
        /// </summary>
        static public SpawnShapeFunction GetRadiusSpawnShape(float radius, float scaleX = 1, float scaleY = 1)
        {
            return (() => {
                var angle = Utils.RandomDouble() * Math.PI * 2;
                var dist = Math.Sqrt(Utils.RandomDouble()) * radius;
                return new Vector2((float)(Math.Cos(angle) * dist) * scaleX, (float)(Math.Sin(angle) * dist) * scaleY);
            });
        }

        /// <summary>
        /// Picks a random fraction t in [0, 1) and returns start + (end − start) × t.
        /// </summary>
        static public SpawnShapeFunction GetLineSpawnShape(Vector2 start, Vector2 end)
        {
            return (() => {
                var angle = (float)Utils.RandomDouble();
                return start + ((end - start) * angle);
            });
        }

        /// <summary>
        /// Rejection sampling: a point strictly inside the inner box is discarded by building and
        /// invoking a fresh shape until one lands outside; points on the inner box's edges are
        /// kept.
        /// </summary>
        static public SpawnShapeFunction GetBoxSpawnShape(Rect rect, Rect? innerSubractiveBox=null)
        {
            return (() => {
                var x = (float)Utils.RandomDouble();
                var y = (float)Utils.RandomDouble();

                if (innerSubractiveBox == null)
                {
                    return new Vector2(rect.xMin + (x * rect.width), rect.yMin + (y * rect.height));
                } else {
                    var pos = new Vector2(rect.xMin + (x * rect.width), rect.yMin + (y * rect.height));
                    if (pos.x > innerSubractiveBox.Value.xMin 
                        && pos.x < innerSubractiveBox.Value.xMax
                        && pos.y > innerSubractiveBox.Value.yMin
                        && pos.y < innerSubractiveBox.Value.yMax)
                    {
                        return GetBoxSpawnShape(rect, innerSubractiveBox).Invoke();
                    }
                    return pos;
                }
            });
        }

        /// <summary>
        /// Particles are removed once they have entered this area and then left it, and such
        /// removals never feed finish spawners.
        /// </summary>
        public Rect? LiveArea = null;

        public bool DoneOnFinishAnimation;

        public bool RemoveDrawablesWhenDone = true;

        /// <summary>
        /// The lerp defaults give neutral results: scale 1, white tint, full alpha, no added
        /// rotation and zero acceleration and extra velocity.
        /// </summary>
        public ParticleSystem()
        {
            SetGameObjectName("Particle System");

            SpawnShape = GetRadiusSpawnShape(10);

            ScaleLerp.DefaultValue = new Vector2(1, 1);

            TintLerp.DefaultValue = Color.white;

            AlphaLerp.DefaultValue = 1;

            RotationLerp.DefaultValue = 0;

            AccelerationLerp.DefaultValue = new Vector2();
            ExtraVelocityLerp.DefaultValue = new Vector2();

            SetParticleGraphic("circle_16_centered");
        }

        /// <summary>
        /// The getter lazily builds an owned Z-sorted layer that ignores the mouse; the setter
        /// marks the layer as not owned, so it is neither removed at teardown nor used for random Z
        /// values.
        /// </summary>
        public Drawable ParticleLayer {
            get {
                if (particleLayer == null)
                {
                    ownsParticleLayer = true;
                    particleLayer = new Drawable();
                    particleLayer.SetGameObjectName("Particle Layer");
                    particleLayer.ContainerSortMode = Drawable.SortMode.Z;
					particleLayer.MouseEnabled = false;
					particleLayer.MouseChildren = false;
				}
                return particleLayer;
            }
            set {
                ownsParticleLayer = false;
                particleLayer = value;

                if (particleLayer != null)
                {
                    // Should we check for z sorting again new layer?
                    if (SortDepth != null || SortFromPosition)
                    {
                        particleLayer.ContainerSortMode = Drawable.SortMode.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Simply reading this getter creates an owned layer and turns on
        /// UseUnderLayerForNegativeYJitter, and so does setting a non-null layer.
        /// </summary>
        public Drawable UnderLayer {
            get {
                if (underLayer == null)
                {
                    ownsUnderLayer = true;
                    UseUnderLayerForNegativeYJitter = true;
                    underLayer = new Drawable();
                    underLayer.SetGameObjectName("Particle Under Layer");
                    underLayer.ContainerSortMode = Drawable.SortMode.Z;
                }
                return underLayer;
            }
            set {
                ownsUnderLayer = false;
                if (value != null)
                {
                    UseUnderLayerForNegativeYJitter = true;
                }
                underLayer = value;

                if (underLayer != null)
                {
                    // Should we check for z sorting again new layer?
                    if (SortDepth != null || SortFromPosition)
                    {
                        underLayer.ContainerSortMode = Drawable.SortMode.Z;
                    }
                }
            }
        }

        public bool DoneWhenAutoFinished;

        // Used for setting which system to run when this one finishes. Automatically sets
        // the other system to not run auto to being triggered when this one finishes.
        private HashSet<ParticleSystem> particleFinishSpawners;

        public bool Active = false;
        public System.Action<ParticleSystem> OnFinished;

        /// <summary>
        /// Weighted graphic choices; totalGraphicOdds must match the sum of the weights for the
        /// pick in SpawnNewParticle to cover every entry.
        /// </summary>
        private List<Pair<string, float>> graphicOdds = new List<Pair<string, float>>();
        private float totalGraphicOdds;

        public void ClearGraphicNames()
        {
            graphicOdds.Clear();
            totalGraphicOdds = 0;
        }

        // Note: Resets the proc odds back to ones.
        public void SetParticleGraphic(string graphicName)
        {
            graphicOdds.Clear();
            graphicOdds.Add(new Pair<string, float>(graphicName, 1f));
            totalGraphicOdds = 1;
        }

        // Note: Resets the proc odds back to ones.
        public void SetParticleGraphics(params string[] graphicNames)
        {
            graphicOdds.Clear();
            graphicOdds.AddRange(graphicNames.Select(n => new Pair<string, float>(n, 1f)));
            totalGraphicOdds = graphicNames.Length;
        }

        /// <summary>
        /// Each dictionary value is used as that graphic's weight, and the total is recomputed from
        /// all values.
        /// </summary>
        public void SetParticleGraphics(Dictionary<string, float> graphicsWithOdds)
        {
            graphicOdds.Clear();
            graphicOdds.AddRange(graphicsWithOdds.Select(kvp => new Pair<string, float>(kvp.Key, kvp.Value)));
            totalGraphicOdds = graphicsWithOdds.Values.Sum();
        }

        public void AddGraphicWithOdds(string graphicName, float odds = 1f)
        {
            graphicOdds.Add(new Pair<string, float>(graphicName, odds));
            totalGraphicOdds += odds;
        }

        public float BaseScale { set {
                BaseScaleX = value;
                BaseScaleY = value;
            } }

        /// <summary>
        /// A finish spawner has RunAuto turned off, so it only emits when this system's particles
        /// die; it is activated at once if this system is already running, so its Update loop is
        /// registered. Adding it twice does nothing.
        /// </summary>
        public void AddParticleFinishSpawner(ParticleSystem system)
        {
            if (particleFinishSpawners == null)
            {
                particleFinishSpawners = new HashSet<ParticleSystem>();
            }

            if (!particleFinishSpawners.Contains(system))
            {
                particleFinishSpawners.Add(system);
                system.RunAuto = false;
                if (Active)
                {
                    system.Activate();
                }
            }
        }

        /// <summary>
        /// Undoes AddParticleFinishSpawner: the other system goes back to spawning on its own
        /// schedule but is deactivated for now.
        /// </summary>
        public void RemoveParticleFinishSpawner(ParticleSystem system)
        {
            if (particleFinishSpawners == null)
            {
                return;
            }
            if (particleFinishSpawners.Contains(system))
            {
                particleFinishSpawners.Remove(system);
                system.RunAuto = true;
                system.Deactivate();
            }
        }

        public bool FullyInactive { get { return (!Active && particles.Count == 0); } }

        /// <summary>
        /// Does nothing if already active. An activeTimeLimit of 0 means no limit. Finish spawners
        /// are activated too so they are ready for the first dying particle.
        /// </summary>
        public void Activate(float activeTimeLimit=0)
        {
            if (Active) { return; }
            ActiveTime = 0;
            ActiveTimeLimit = activeTimeLimit;
            Active = true;
            EnterFrameManager.Instance.Add(this, Update);

            if (particleFinishSpawners != null)
            {
                foreach (var spawner in particleFinishSpawners)
                {
                    spawner.Activate();    
                }
            }
        }

        /// <summary>
        /// Only stops new spawns; live particles keep updating and teardown happens in Update once
        /// none are left. Finish spawners are deactivated here only when no particles remain, and
        /// otherwise Update does it later.
        /// </summary>
        public void Deactivate()
        {
            if (!Active) { return; }
            Active = false;

            if (particleFinishSpawners != null && particles.Count == 0)
            {
                foreach (var spawner in particleFinishSpawners)
                {
                    spawner.Deactivate();
                }
            }
        }

        float spawnTimer = 0;
        public void Update(float timeElapsed)
        {
            // The index is stepped back after each RemoveAt so the element that shifts into slot i
            // is not skipped.
            for (int i = 0; i < particles.Count; i++)
            {
                particles[i].Update(timeElapsed);

                ParticleEffectors.ForEach(effector => effector.UpdateParticle(timeElapsed, particles[i]));

                bool doRemove = false;
                bool spawnOnFinish = false;

                // Checked in order: age past TimeToLive, then LiveArea, then animation end.
                // Animation end is only checked when LiveArea is null, and only the age and
                // animation cases feed finish spawners.
                if (TimeToLive > 0 && particles[i].TimeAlive > TimeToLive)
                {
                    doRemove = true;
                    spawnOnFinish = true;
                } else if (LiveArea != null) {
                    if (!particles[i].EnteredLiveArea) {
                        if (LiveArea.Value.Contains(new Vector2(particles[i].X, particles[i].Y)))
                        {
                            particles[i].EnteredLiveArea = true;
                        }
                    } else {
                        if (!LiveArea.Value.Contains(new Vector2(particles[i].X, particles[i].Y)))
                        {
                            doRemove = true;
                            spawnOnFinish = false;
                        }
                    }
                } else if (DoneOnFinishAnimation && !particles[i].isPlaying()) {
                    doRemove = true;
                    spawnOnFinish = true;
                }

                if (doRemove)
                {
                    if (spawnOnFinish)
                    {
                        if (particleFinishSpawners != null) {
                            foreach (var system in particleFinishSpawners)
                            {
                                // Each finish spawner gets a particle in the dying particle's own
                                // parent at the same local position. Its y offset is measured from
                                // the spawner's origin to the death point in global coordinates.
                                var oldParent = particles[i].Parent;

                                var localPosition = new Vector2(particles[i].X, particles[i].Y);

                                var systemPosition = (Vector2)system.LocalToGlobal(default(VectorD));
                                var globalPositionOfSpawn = (Vector2)(oldParent.LocalToGlobal(localPosition));

                                var yOffset = globalPositionOfSpawn - systemPosition;

                                // Sort depth comes from the spawner's origin or the death point,
                                // depending on SortDepthIncludesYJitter, expressed in the parent's
                                // local y.
                                float newParticleSortDepth = (float)oldParent.GlobalToLocal(SortDepthIncludesYJitter ? systemPosition : globalPositionOfSpawn).y;

                                system.SpawnNewParticle(localPosition, particles[i].Parent, yOffset.y, newParticleSortDepth, 0);
                            }
                        }
                    }

                    // Return the particle to the pool for reuse later.
                    particlePools[particles[i].GraphicName].ReturnObject(particles[i]);
                    // Still needs to be removed from the list
                    particles[i].RemoveFromParent();
                    particles.RemoveAt(i);
                    i--;
                }
            }

            // Once inactive no more particles spawn. When the last one is gone, finish spawners
            // are stopped, Update is unregistered, OnFinished fires, and the system plus any owned
            // layers are removed if RemoveDrawablesWhenDone.
            if (!Active) {
                if (particles.Count == 0) {
                    if (particleFinishSpawners != null)
                    {
                        foreach (var spawner in particleFinishSpawners)
                        {
                            spawner.Deactivate();
                        }
                    }
                    EnterFrameManager.Instance.Remove(this);
                    if (OnFinished != null)
                    {
                        OnFinished(this);
                    }
                    if (RemoveDrawablesWhenDone) {
                        RemoveFromParent();
                        if (ownsParticleLayer && particleLayer != null)
                        {
                            particleLayer.RemoveFromParent();
                        }
                        if (ownsUnderLayer && underLayer != null)
                        {
                            underLayer.RemoveFromParent();
                        }
                    }
                }
                return;
            }

            if (RunAuto) {
                spawnTimer += timeElapsed;
                // Example: SpawnRate 50 at 100 percent gives an interval of 0.02 s. A 0.05 s frame
                // then spawns two particles, pre-advanced by the leftover time 0.03 and 0.01, and
                // keeps 0.01 for the next frame.
                var timeBetweenSpawns = 1.0f / (SpawnRate * ParticlesChanceOfSpawning);
                while (spawnTimer > timeBetweenSpawns)
                {
                    spawnTimer -= timeBetweenSpawns;
                    SpawnNewParticle(spawnTimer);
                }

                // ActiveTime only advances while RunAuto is on, so a finish-spawner system never
                // reaches its time limit.
                ActiveTime += timeElapsed;
                if (ActiveTimeLimit > 0 && ActiveTime > ActiveTimeLimit)
                {
                    Deactivate();
                }
            }
        }

        /// <summary>
        /// Picks a point from SpawnShape relative to this system and converts it into the target
        /// layer's coordinates. A spawn whose global y offset from the system origin is negative
        /// goes to the under layer when that option is on.
        /// </summary>
        public void SpawnNewParticle(float startUpdateTime=0)
        {
            if (graphicOdds.Count == 0)
            {
                return;
            }

            var layer = ParticleLayer;
            var offsetVec = SpawnShape();

            var position = (Vector2)LocalToGlobal(default(VectorD));
            var positionOfSpawn = LocalToGlobal(offsetVec);

            var yOffset = (Vector2)positionOfSpawn - position;

            if (yOffset.y < 0 && UseUnderLayerForNegativeYJitter)
            {
                layer = UnderLayer;
            }

            var localPosition = (Vector2)layer.GlobalToLocal(LocalToGlobal(offsetVec));
            // The y the particle would sort by: the system origin's y when
            // SortDepthIncludesYJitter is set, otherwise the spawn point's, in the layer's local
            // coordinates.
            float newParticleSortDepth = (float)layer.GlobalToLocal(SortDepthIncludesYJitter ? position : positionOfSpawn).y;

            SpawnNewParticle(
                localPosition, 
                layer,
                yOffset.y,
                newParticleSortDepth,
                startUpdateTime);
        }

        public void SpawnNewParticle(Vector2 position, Drawable layer, float posOffsetY, float layerSortPosition, float startUpdateTime)
        {
            if (graphicOdds.Count == 0)
            {
                return;
            }

            // Jitter is centered on zero: VelocityJitter.x of 1 gives a random x between −0.5 and
            // 0.5 before InitialVelocity is added.
            var velocity = new Vector2(VelocityJitter.x / 2 - VelocityJitter.x * (float)Utils.RandomDouble(),
                VelocityJitter.y / 2 - VelocityJitter.y * (float)Utils.RandomDouble());
            velocity += InitialVelocity;

            var initRotation = InitialRotation + RotationJitter / 2 - RotationJitter * (float)Utils.RandomDouble();

            if (EmitterAngleRange != null)
            {
                var emitterAngleRange = EmitterAngleRange.Value;
                var angle = emitterAngleRange.MinAngle + (float)Utils.RandomDouble() * (emitterAngleRange.MaxAngle - emitterAngleRange.MinAngle);
                var rad = angle * Mathf.Deg2Rad;
                // The angle is in degrees between MinAngle and MaxAngle and the speed is Velocity
                // ± VelocityJitter/2. The y component is negated, and the angle is also added to
                // the particle's starting rotation.
                var vel = emitterAngleRange.Velocity + emitterAngleRange.VelocityJitter * 0.5f - emitterAngleRange.VelocityJitter * (float)Utils.RandomDouble();

                velocity += new Vector2((float)Math.Cos(rad) * vel, -(float)Math.Sin(rad) * vel);
                initRotation += angle;
            }

            // Scale jitter is centered on zero and added equally to both axes, while alpha jitter
            // only lowers BaseAlpha from 1 by up to AlphaJitter.
            var baseScale = ScaleJitter / 2 - ScaleJitter * (float)Utils.RandomDouble();
            var baseAlpha = AlphaJitter * (float)Utils.RandomDouble();

            // Weighted pick by running total: with weights a=1 and b=3 (total 4) a draw of 2.5
            // passes a at 1 and stops at b at 4. The last graphic is the fallback if no running
            // total reaches the draw.
            string graphicToUse = graphicOdds[graphicOdds.Count - 1].First;
            var graphicRngValue = (float)Utils.RandomDouble() * totalGraphicOdds;
            var curOddsValue = 0.0f;
            for (var i = 0; i < graphicOdds.Count; i++)
            {
                curOddsValue += graphicOdds[i].Second;
                if (curOddsValue >= graphicRngValue)
                {
                    graphicToUse = graphicOdds[i].First;
                    break;
                }
            }

            if (!particlePools.ContainsKey(graphicToUse))
            {
                particlePools.Add(graphicToUse, new ObjectPool<Particle, string>());
            }

            var newParticle = particlePools[graphicToUse].GetNextObject(graphicToUse);

            newParticle.TimeAlive = 0;
            newParticle.Lifetime = Lifetime;
            newParticle.Position = position;
            newParticle.EnteredLiveArea = false;
            newParticle.Velocity = velocity;
            newParticle.VelocityDamp = VelocityDamp;

            // Lerp sets are shared by reference between the system and all its particles, so
            // changing one affects every live particle.
            newParticle.ScaleLerp = ScaleLerp;
            newParticle.BaseScaleX = BaseScaleX + baseScale;
            newParticle.BaseScaleY = BaseScaleY + baseScale;

            newParticle.TintLerp = TintLerp;

            newParticle.BaseAlpha = 1 - baseAlpha;
            newParticle.AlphaLerp = AlphaLerp;

            newParticle.RotationLerp = RotationLerp;

            newParticle.PositionOffsetLerp = PositionOffsetLerp;

            newParticle.AccelerationLerp = AccelerationLerp;
            newParticle.ExtraVelocityLerp = ExtraVelocityLerp;

            newParticle.InitialRotation = initRotation;

            // A zero-time update still applies the lerps and position, so the particle looks right
            // before its first frame; a positive time pre-advances it by the spawn time left over.
            newParticle.Update(startUpdateTime);

            ParticleEffectors.ForEach(effector => effector.UpdateParticle(startUpdateTime, newParticle));

            // Restarts the animation from frame 1, because pooled particles may be reused
            // mid-animation.
            newParticle.gotoAndPlay(1);
            if (DoneOnFinishAnimation)
            {
                newParticle.StopAtEnd = true;
            }
            layer.addChild(newParticle);

            particles.Add(newParticle);

            // Z precedence: a fixed SortDepth (plus the y offset when SortDepthIncludesYJitter),
            // then the layer-relative sort position, then a random Z, but the random Z only
            // applies in an owned layer.
            if (SortDepth != null)
            {
                newParticle.Z = SortDepth.Value + (SortDepthIncludesYJitter ? posOffsetY : 0);
            } else if (SortFromPosition)
            {
                newParticle.Z = layerSortPosition;
            } else if ((object)layer == particleLayer && ownsParticleLayer
                || (object)layer == underLayer && ownsUnderLayer)
            {
                newParticle.Z = Utils.GetRandom() * 1000;
            }
        }

        public bool SortDepthIncludesYJitter = true;

        public int NumActiveParticles
       {
           get { return particles.Count; }
       }

        /// <summary>
        /// Lists the live particle count and, per graphic pool, the in-use, free and created
        /// totals.
        /// </summary>
        public string DebugInfo()
        {
            var msg = "NUM:" + particles.Count;
            foreach (var pool in particlePools.Values)
            {
                msg += " [InUse:" + pool.InUse + " Free:" + pool.Available + " Created:" + pool.ObjectsCreated + "]";
            }
            return msg;
        }
    }
}
