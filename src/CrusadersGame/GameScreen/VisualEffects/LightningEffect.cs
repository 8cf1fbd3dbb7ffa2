using UnityEngine;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Lightning flash over its target: ApplyPercent 0 leaves it unchanged, 1 lights it fully.
	/// </summary>
	public class LightningEffect : LiveEffect
	{
		public FloatProperty ApplyPercent = new FloatProperty(0, "_ApplyPercent");

		public LightningEffect()
		{
			AddShader(Resources.Load<Shader>("Shaders/Lightning"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
			ApplyPercent.UpdateMaterial(materials[0]);
		}
	}
}
