using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.LiveEffects
{
	public class LayerSet
	{
		public int Layer;
		public Drawable.LiveEffectSet LiveEffects;
	
		public LayerSet()
		{ }

		/// <summary>
		/// Reads through LiveEffects, which must be set before Owner is used.
		/// </summary>
		public Drawable Owner { get { return LiveEffects.Owner; } }
	}

	/// <summary>
	/// Pooled textures go back to the shared pool when released; Unique ones are released alone.
	/// </summary>
	public enum LiveEffectTexSource { Pooled, Unique }

	public class LiveEffectTexture
	{
		public RenderTexture Texture;
		public LiveEffectTexSource Source;
	}
}
