/*
 * Blurs its input with two passes of the same blur shader over two render targets. The vertical
 * pass runs first (material 0) and the horizontal pass second (material 1), the reverse of the
 * bloom effect's order. Both passes share one Radius, and the pass hooks stay empty because no
 * textures are swapped between passes.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class BlurEffect : LiveEffect
	{
		public Vector2Property DirectionHorz = new Vector2Property(new Vector2(1,0), "_Direction");
		public Vector2Property DirectionVert = new Vector2Property(new Vector2(0,1), "_Direction");
		public FloatProperty Radius = new FloatProperty(5, "_Radius");

		#region Methods

		public BlurEffect()
			: base()
		{
			numRenderTargets = 2;

			AddShader(Resources.Load<Shader>("Shaders/Blur"));
			AddShader(Resources.Load<Shader>("Shaders/Blur"));
		}

		protected override void UpdateEffect(float timeElapsed)
		{
			DirectionVert.UpdateMaterial(materials[0]);
			Radius.UpdateMaterial(materials[0]);

			DirectionHorz.UpdateMaterial(materials[1]);
			Radius.UpdateMaterial(materials[1]);
		}
		public override void PassComplete(int pass, UnityEngine.Material mat, RenderTexture texture)
		{

		}

		public override void PassStarting(int pass, UnityEngine.Material mat, RenderTexture texture, RenderTexture lastTexture)
		{
		}
		#endregion
	}
}
