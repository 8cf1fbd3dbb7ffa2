using UnityEngine;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Lays snow on the upward-facing edges of its target; SnowPercent 0 leaves it bare, 1 gives
	/// full cover.
	/// </summary>
	public class GroundSnowEffect : LiveEffect
	{
		public FloatProperty SnowPercent = new FloatProperty(0, "_SnowPercent");

		public GroundSnowEffect()
		{
			AddShader(Resources.Load<Shader>("Shaders/GroundSnow"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
			SnowPercent.UpdateMaterial(materials[0]);
		}
	}
}
