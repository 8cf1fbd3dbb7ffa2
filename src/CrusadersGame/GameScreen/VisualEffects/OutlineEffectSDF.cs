/*
 * Renders an outline in three shader passes: pass-through, signed distance field, then an outline
 * shader. Before the first pass the incoming texture is copied into the third render target, so
 * the untouched image survives the later passes. Before the third pass, that copy and the distance
 * field from the previous pass are bound to the outline material. Color and Passes are pushed to
 * the third material on every update.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using UnityEngine;
	using UnityGameEngine.Core;

	public class OutlineEffectSDF : UnityGameEngine.Display.LiveEffects.LiveEffect
    {
        public UnityGameEngine.Display.LiveEffects.Vector4Property Color = new UnityGameEngine.Display.LiveEffects.Vector4Property(new Vector4(1, 1, 1, 1), "_Color");
        public UnityGameEngine.Display.LiveEffects.FloatProperty Passes = new UnityGameEngine.Display.LiveEffects.FloatProperty(1, "_Passes");

        public OutlineEffectSDF()
		{
			numRenderTargets = 3;
			texturePadTop = 8;
			texturePadLeft = 8;

			AddShader(UnityEngine.Resources.Load<UnityEngine.Shader>("Shaders/EffectPassThrough"));
			AddShader(UnityEngine.Resources.Load<UnityEngine.Shader>("Shaders/SignedDistanceField"));
			AddShader(UnityEngine.Resources.Load<UnityEngine.Shader>("Shaders/SDFOutline"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
            // Only the third material gets these values, the same one whose pass reads _BaseTex
            // and _SDFTex.
            Color.UpdateMaterial(materials[2]);
            Passes.UpdateMaterial(materials[2]);
        }

		public override void PassComplete(int pass, Material mat, RenderTexture texture)
		{
		}

		public override void PassStarting(int pass, Material mat, RenderTexture texture, RenderTexture lastTexture)
		{
			if (pass == 0)
			{
				// grab original texture
				Graphics.Blit(lastTexture, renderTargets[2].Texture);
			}
			
			if (pass == 2)
			{
				mat.SetTexture("_BaseTex", renderTargets[2].Texture);
				mat.SetTexture("_SDFTex", lastTexture);
			}
		}
	}
}
