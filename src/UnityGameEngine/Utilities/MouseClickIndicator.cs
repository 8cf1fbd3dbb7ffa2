using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// Debug aid: marks every mouse press with the given (centred) graphic, which fades out over
	/// half a second.
	/// </summary>
	public class MouseClickIndicator
	{
		private Drawable root;
		private string graphicName;

		public void Init(Drawable root, string graphicName)
		{
			this.root = root;
			this.graphicName = graphicName;
			MouseUpdater.Instance.MouseDown += MouseDown;
		}

		private void MouseDown(Vector2 position)
		{
			Drawable mark = new Drawable(graphicName);
			mark.X = position.x;
			mark.Y = position.y;
			root.addChild(mark);
			SimpleTween fade = new SimpleTween((float a) => { mark.Alpha = a; }, SimpleTween.EaseLinear, 1, 0, 0.5f);
			fade.OnFinish = () => mark.RemoveFromParent();
		}
	}
}
