/*
 * Drives the BasicTint shader loaded from Resources, with HSV multiply and add vectors named for
 * before and after the tint. On each update the Tint colour is copied into the _Tint vector and
 * all five properties are written to the first material, so edits to the public fields take effect
 * on the next update.
 */
using UnityEngine;
using UnityGameEngine.Display.LiveEffects;

namespace UnityGameEngine.Display.LiveEffects
{
    public class BasicTintEffect : LiveEffect
    {
        public Color Tint = Color.white;
		public Vector3Property HSVPreMultProperty = new Vector3Property(new Vector4(1.0f, 1.0f, 1.0f), "_HSVPreMult");
		public Vector3Property HSVPreAddProperty = new Vector3Property(new Vector4(0.0f, 0.0f, 0.0f), "_HSVPreAdd");
		/// <summary>
		/// Private because UpdateEffect overwrites its value from Tint on every update; set Tint
		/// instead.
		/// </summary>
		Vector4Property TintProperty = new Vector4Property(new Vector4(1.0f, 1.0f, 1.0f, 1.0f), "_Tint");
		public Vector3Property HSVPostMultProperty = new Vector3Property(new Vector4(1.0f, 1.0f, 1.0f), "_HSVPostMult");
		public Vector3Property HSVPostAddProperty = new Vector3Property(new Vector4(0.0f, 0.0f, 0.0f), "_HSVPostAdd");

		public BasicTintEffect()
		{
            AddShader(Resources.Load<Shader>("Shaders/BasicTint"));
		}

        protected override void UpdateEffect(float timeElapsed)
        {
            TintProperty.Value = new Vector4(Tint.r, Tint.g, Tint.b, Tint.a);

			TintProperty.UpdateMaterial(materials[0]);
			HSVPreMultProperty.UpdateMaterial(materials[0]);
			HSVPreAddProperty.UpdateMaterial(materials[0]);
			HSVPostMultProperty.UpdateMaterial(materials[0]);
			HSVPostAddProperty.UpdateMaterial(materials[0]);
		}
    }
}
