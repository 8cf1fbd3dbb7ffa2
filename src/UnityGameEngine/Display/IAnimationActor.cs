namespace UnityGameEngine.Display
{
	/// <summary>
	/// Anything a tween or animation can move, scale and rotate.
	/// </summary>
	public interface IAnimationActor
	{
		float X { get; set; }
		float Y { get; set; }
		float ScaleX { get; set; }
		float ScaleY { get; set; }
		float Rotation { get; set; }
	}
}
