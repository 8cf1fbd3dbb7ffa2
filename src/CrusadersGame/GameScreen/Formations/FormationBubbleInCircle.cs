/*
 * Draws effect indicators as wedges of a flattened ring around a hero circle.
 * FormationBubbleCircleStack keeps the indicators in arrival order. After each add or remove it
 * divides the arc from 34° to 214° evenly, at most 30° per wedge, and tells each
 * FormationBubbleInCircle its start and end angles. Each bubble rebuilds a quad mask for its
 * wedge, centers its effect graphic inside it, and hands on the quad as its mouse area. On hover
 * it shows the ability popup and arrows.
 */
namespace CrusadersGame.GameScreen.Formations
{
	using UnityGameEngine.Display;
	using UnityEngine;
	using CrusadersGame.FormationEffectIndicators;
	using CrusadersGame.Effects;
	using System;
	using System.Collections.Generic;
	using UnityGameEngine.Utilities;

	public class FormationBubbleInCircle : FormationSlotEffectIndicator
	{
		private CrusadersGameController controller;
		private UnityGameEngine.Display.Drawable endEdge = new Drawable("HeroCircleDividingLine");
		private UniformScaledGraphic graphic = new UniformScaledGraphic();
		private UnityGameEngine.Display.Drawable mask = new Drawable();

		public FormationBubbleInCircle(CrusadersGameController controller)
		{
			this.controller = controller;

			MouseChildren = false;
			MouseEnabled = true;

			mask.Tint = Color.yellow;

			addChild(mask);
			addChild(graphic);
			addChild(endEdge);

			endEdge.X = FormationBubbleCircleStack.CenterOffset.x;
			endEdge.Y = FormationBubbleCircleStack.CenterOffset.y;

			this.Events.MouseEnter += MouseEnter;
			this.Events.MouseExit += MouseExit;

			// An area change runs the exit handling, so the popup and arrows are cleared.
			controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
		}

		void AreaChanged(ActiveCampaignData e, AreaLevel areaLevel, bool wasUserAction)
		{
			MouseExit(null);
		}

		public Boolean ShowingFormationPopup { get; private set; }

		private void MouseEnter(Drawable e)
		{
			// No popup is shown while the formation is being dragged or is in transition.
			if (slot.ParentFormation.IsDragging ||
				slot.ParentFormation.InTransition)
				return;

			if (owner.HasArrows)
				slot.ParentFormation.ShowFormationAbilityArrows(arrows);

			ShowingFormationPopup = true;
			controller.GameScreen.UIController.ShowHeroFormationAbilityPopUp(owner, slot.GetHero());
		}

		private void MouseExit(Drawable e)
		{
			// Guards the case where slot or owner is unset, which a call from AreaChanged can
			// reach.
			if (slot == null || owner == null)
				return;

			HideFormationAbilityPopUp();

			// The popup always closes, but the arrows are kept while a drag is in progress.
			if (slot.ParentFormation.IsDragging)
				return;

			if (owner.HasArrows)
				slot.ParentFormation.ClearFormationArrows(arrows);
		}

		public void HideFormationAbilityPopUp()
		{
			ShowingFormationPopup = false;
			controller.GameScreen.UIController.HideHeroFormationAbilityPopUp();
		}

		public void SetController(CrusadersGameController controller)
		{

		}

		public override void Init(FormationSlot slot, Effect owner)
		{
			base.Init(slot, owner);

			graphic.SetGraphicByID(owner.Def.GraphicId, 1);


		}
		static int[] layers = { 1, 2, 3 };

		public void UpdateGraphic(double startAngle, double endAngle, bool hasEndEdge, int index)
		{
			endEdge.Visible = hasEndEdge;

			// Angles are in degrees and become unit directions (-sin, -cos), so 0° gives (0, -1)
			// and 90° gives (-1, 0).
			Vector2 from = new Vector2((float)-Math.Sin(startAngle * Math.PI / 180.0), (float)-Math.Cos(startAngle * Math.PI / 180.0));
			Vector2 to = new Vector2((float)-Math.Sin(endAngle * Math.PI / 180.0), (float)-Math.Cos(endAngle * Math.PI / 180.0));

			mask.StartCustomMesh(4, 2);
			// Quad corners in the order inner-start, outer-start, outer-end, inner-end, at radii
			// 25 and 75, with y squeezed to 0.64. The mesh uses y opposite to display placement,
			// which is why CenterOffsetMesh is used here.
			Vector2[] polyTest = {
				FormationBubbleCircleStack.CenterOffsetMesh + Vector2.Scale(from * FormationBubbleCircleStack.InnerRadius, FormationBubbleCircleStack.CircleVertScale),
				FormationBubbleCircleStack.CenterOffsetMesh + Vector2.Scale(from * FormationBubbleCircleStack.OuterRadius, FormationBubbleCircleStack.CircleVertScale),
				FormationBubbleCircleStack.CenterOffsetMesh + Vector2.Scale(to * FormationBubbleCircleStack.OuterRadius, FormationBubbleCircleStack.CircleVertScale),
				FormationBubbleCircleStack.CenterOffsetMesh + Vector2.Scale(to * FormationBubbleCircleStack.InnerRadius, FormationBubbleCircleStack.CircleVertScale)
			};

			var midPoint = new Vector2();
			for (int x = 0; x < polyTest.Length; x++)
			{
				mask.Vertex(polyTest[x]);
				midPoint += polyTest[x];
			}
			// Two triangles over the four corners fill the quad.
			mask.Triangle(0, 1, 2);
			mask.Triangle(2, 3, 0);

			mask.DoneCustomMesh();

			// The average of the corners, with y flipped back to display space, gives the wedge's
			// direction from the center.
			Vector2 centeringOffset = (new Vector2(midPoint.x / polyTest.Length, -midPoint.y / polyTest.Length) - FormationBubbleCircleStack.CenterOffset).normalized;

			// The graphic is centered 45 px (inner radius + 20) from the center along that
			// direction. This placement is not squeezed vertically.
			graphic.X = FormationBubbleCircleStack.CenterOffset.x + centeringOffset.x * (FormationBubbleCircleStack.InnerRadius + 20) - graphic.MaxWidth * 0.5f;
			graphic.Y = FormationBubbleCircleStack.CenterOffset.y + centeringOffset.y * (FormationBubbleCircleStack.InnerRadius + 20) - graphic.MaxHeight * 0.5f;


			// The dividing line is turned to the wedge's end angle, computed with the ring's
			// vertical scale.
			endEdge.rotation = (float)Utils.ScaleAngle(-endAngle + 90.0, FormationBubbleCircleStack.CircleVertScale.x, FormationBubbleCircleStack.CircleVertScale.y) - 90.0f;

			// Mask layers cycle through 1, 2, 3 by index, so neighbouring wedges never share a
			// layer and none uses the stack's layer 4. For example, index 4 gets layer 2.
			var layerId = layers[index % layers.Length];

			mask.ClearMask();
			mask.SetMask(layerId);

			graphic.ClearMasked();
			graphic.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

			// The wedge quad is handed on as the extra mouse area.
			this.AdditionalMousePoly = polyTest;
		}

		public override VectorD GetTargetLocationGlobal()
		{
			// Global position of the graphic's center.
			return graphic.LocalToGlobal(new VectorD(graphic.MaxWidth * 0.5, graphic.MaxHeight * 0.5));
		}
	}

	public class FormationBubbleCircleStack : FormationBubbleStack
	{
		public static readonly float StartAngle = 34.0f;
		public static readonly float EndAngle = 214.0f;
		public static readonly Vector2 CircleVertScale = new Vector2(1.0f, 0.64f);
		public static readonly float InnerRadius = 25.0f;
		public static readonly float OuterRadius = 75.0f;

		public static readonly Vector2 CenterOffset = new Vector2(0, 0);
		public static readonly float MaxAngle = 30;

		public static Vector2 CenterOffsetMesh {
			get { return new Vector2(CenterOffset.x, -CenterOffset.y); }
		}

		List<FormationSlotEffectIndicator> bubbles = new List<FormationSlotEffectIndicator>();

		Drawable stackContainer = new Drawable();
		Drawable graphicMask = new Drawable("HeroCircleBackMask");

		public FormationBubbleCircleStack()
		{
			MouseEnabled = false;
			stackContainer.MouseEnabled = false;
			graphicMask.MouseEnabled = false;

			stackContainer.ContainerSortMode = Drawable.SortMode.Z;

			addChild(graphicMask);
			addChild(stackContainer);

			// The back mask on layer 4 clips the whole container, so wedges show only where that
			// graphic covers.
			graphicMask.SetMask(4);
			stackContainer.SetMaskedBy(graphicMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
		}

		public override void AddBubble(FormationSlotEffectIndicator bubble)
		{
			if (!bubbles.Contains(bubble))
			{
				bubble.BubbleIndex = bubbles.Count;

				bubbles.Add(bubble);

				stackContainer.addChild(bubble);

				LayoutBubbles();
			}
		}

		public override void RemoveBubble(FormationSlotEffectIndicator bubble)
		{
			if (bubbles.Contains(bubble))
			{
				bubbles.Remove(bubble);

				foreach (FormationSlotEffectIndicator b in bubbles)
				{
					if (b.BubbleIndex > bubble.BubbleIndex)
						b.BubbleIndex--;
				}

				bubble.RemoveFromParent();

				// A popup opened from this bubble is closed as the bubble leaves.
				if (bubble is FormationBubbleInCircle && ((FormationBubbleInCircle)bubble).ShowingFormationPopup)
				{
					((FormationBubbleInCircle)bubble).HideFormationAbilityPopUp();
				}

				LayoutBubbles();
			}
		}

		private void LayoutBubbles()
		{
			if (bubbles.Count == 0)
				return;

			// For example, 3 bubbles give 180/3 = 60, capped to 30, so the wedges cover only
			// 34–124°. 8 bubbles give 22.5°, ending exactly at 214°.
			var angleStep = (EndAngle - StartAngle) / bubbles.Count;
			var bubblesCloseEnoughToMaxAngle = false;
			if (angleStep > MaxAngle)
			{
				angleStep = MaxAngle;
				bubblesCloseEnoughToMaxAngle = true;
			}

			foreach (FormationSlotEffectIndicator b in bubbles)
			{
				// Z follows the index, which sets the order in the Z-sorted container.
				b.Z = -b.BubbleIndex;
				if (b is FormationBubbleInCircle)
				{
					var t = (FormationBubbleInCircle)b;
					// Every wedge gets a dividing line, except the last one when the arc is filled
					// all the way to 214°.
					t.UpdateGraphic(StartAngle + t.BubbleIndex * angleStep, StartAngle + (t.BubbleIndex + 1) * angleStep, bubblesCloseEnoughToMaxAngle || t.BubbleIndex < bubbles.Count - 1, b.BubbleIndex);
				}
			}
		}

		public override void Clear()
		{
			foreach (FormationSlotEffectIndicator b in bubbles)
			{
				b.RemoveFromParent();

				if (b is FormationBubbleInCircle && ((FormationBubbleInCircle)b).ShowingFormationPopup)
				{
					((FormationBubbleInCircle)b).HideFormationAbilityPopUp();
				}
			}

			bubbles.Clear();
		}
	}
}
