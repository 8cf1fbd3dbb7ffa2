/*
 * Shows a chest for a chest type ID, flashes it once it lands, then fades it out and detaches it.
 * Init sets the visible graphic and loads a second copy of the same graphic that, once loaded, is
 * scaled to match and handed to the flash effect. The base class calls ItemAppeared when the
 * appear move ends, and the flash's finish calls Dismiss.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Loot
{
	public class ChestChest : ChestItem
	{
		public ChestChest() : base()
		{
			SetGameObjectName("ChestChest");
			chestGraphic = new UniformScaledGraphic(fixedGraphicWidth, fixedGraphicHeight, 1);
			addChild(chestGraphic);

			// Offsetting by half the fixed 86 by 60 box centres the graphic on this item's origin.
			chestGraphic.X = -fixedGraphicWidth / 2;
			chestGraphic.Y = -fixedGraphicHeight / 2;
		}

		public void Init(int chestTypeID)
		{
			ChestTypeDef chestInfo = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
			int graphicId = chestInfo.GraphicID;
			chestGraphic.SetGraphicByID(graphicId, 1);
			chestGraphic.Contents.Alpha = 1;

			animationGraphic.OnGraphicLoaded += FixAnimationGraphic;
			animationGraphic.LoadFromGraphicID(graphicId, -1, -1);
		}

		private void FixAnimationGraphic(Drawable d)
		{
			// Copies the scale the uniform-scaled holder applied, so the flash overlay lines up
			// with the visible chest.
			d.ScaleX = chestGraphic.Contents.ScaleX;
			d.ScaleY = chestGraphic.Contents.ScaleY;
			flashAnimation.Init(d, 0.7f, flashColor);
		}

		protected override void ItemAppeared()
		{
			addChild(flashAnimation);
			flashAnimation.X = chestGraphic.X + chestGraphic.Contents.X;
			flashAnimation.Y = chestGraphic.Y + chestGraphic.Contents.Y;
			flashAnimation.OnFinish = Flashed;
			flashAnimation.Go();
		}

		protected void Flashed()
		{
			removeChild(flashAnimation);
			Dismiss();
		}

		public override void Dismiss()
		{
			SoundPlayer.Instance.PlaySound(64, 0.5f);
			// Fades from the current alpha to 0 over 0.5 seconds; FinishedDismissing then calls
			// OnDismiss before detaching from the parent.
			SimpleTween tween = new SimpleTween(delegate(float value) { chestGraphic.Contents.Alpha = value; }, SimpleTween.EaseLinear, chestGraphic.Contents.Alpha, 0, 0.5f);
			tween.OnFinish = FinishedDismissing;
		}

		public void FinishedDismissing()
		{
			if (OnDismiss != null)
				OnDismiss(this);

			if (Parent != null)
				Parent.removeChild(this);
		}

		protected UniformScaledGraphic chestGraphic;

		private static Color flashColor = new Color(0.624f, 0, 1, 1);
		protected EffectGenericFlash flashAnimation = new EffectGenericFlash();
		private Drawable animationGraphic = new Drawable();

		private int fixedGraphicWidth = 86;
		private int fixedGraphicHeight = 60;
	}
}
