/*
 * Produces a bloom post-effect in four shader passes over three render targets: bright-area
 * extraction, a horizontal blur, a vertical blur, then a combine. UpdateEffect pushes blur and
 * intensity values on each update, relying on the materials following the order in which the
 * shaders were added. Both direction vectors use the same _Direction key and differ only in which
 * material receives them.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class BloomEffect : LiveEffect
	{
		private float totalTime = 0f;

		public Vector2Property DirectionHorz = new Vector2Property(new Vector2(1,0), "_Direction");
		public Vector2Property DirectionVert = new Vector2Property(new Vector2(0,1), "_Direction");
		public FloatProperty Radius = new FloatProperty(5, "_Radius");
		public FloatProperty BloomIntensity = new FloatProperty(1.25f, "BloomIntensity");

		#region Methods

		public BloomEffect()
			: base()
		{
			numRenderTargets = 3;

			AddShader(Resources.Load<Shader>("Shaders/BloomExtract"));

			AddShader(Resources.Load<Shader>("Shaders/Blur"));
			AddShader(Resources.Load<Shader>("Shaders/Blur"));
			AddShader(Resources.Load<Shader>("Shaders/BloomCombine"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
			totalTime += timeElapsed;
			DirectionHorz.UpdateMaterial(materials[1]);
			Radius.UpdateMaterial(materials[1]);

			DirectionVert.UpdateMaterial(materials[2]);
			Radius.UpdateMaterial(materials[2]);
			BloomIntensity.UpdateMaterial(materials[3]);
		}
		public override void PassComplete(int pass, Material mat, RenderTexture texture)
		{

		}

		public override void PassStarting(int pass, Material mat, RenderTexture texture, RenderTexture lastTexture)
		{
			// Before extraction, keep a copy of the unprocessed input in render target 2. Pass 3
			// then receives that copy as _BaseTex and the blurred result as _BloomTex.
			if (pass == 0)
				Graphics.Blit(lastTexture, renderTargets[2].Texture);

			if (pass == 3)
			{
				mat.SetTexture("_BaseTex", renderTargets[2].Texture);
				mat.SetTexture("_BloomTex", lastTexture);
			}
		}
		#endregion
	}
}
