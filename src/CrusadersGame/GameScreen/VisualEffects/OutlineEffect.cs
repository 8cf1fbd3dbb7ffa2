using UnityEngine;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Coloured outline around the opaque pixels of its target: each pass grows the outline by
	/// one step, and pixels with alpha under AlphaCutoff count as empty.
	/// </summary>
	public class OutlineEffect : LiveEffect
	{
		public Vector4Property Color = new Vector4Property(new Vector4(1, 1, 1, 1), "_Color");
		public FloatProperty Passes = new FloatProperty(1, "_Passes");
		public FloatProperty AlphaCutoff = new FloatProperty(0.5f, "_AlphaCutoff");

		public OutlineEffect()
		{
			texturePadTop = texturePadBottom = texturePadLeft = texturePadRight = 8;
			AddShader(Resources.Load<Shader>("Shaders/Outline"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
			Color.UpdateMaterial(materials[0]);
			Passes.UpdateMaterial(materials[0]);
			AlphaCutoff.UpdateMaterial(materials[0]);
		}
	}
}
