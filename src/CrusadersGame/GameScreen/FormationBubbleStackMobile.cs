/*
 * Sends each effect indicator to one of two single-type stacks, with buffs growing upward and
 * debuffs downward, and places both stacks again after every change.
 */
namespace CrusadersGame.GameScreen
{
	using CrusadersGame.FormationEffectIndicators;
	using CrusadersGame.Defs;

	public class FormationBubbleStackMobile : FormationBubbleStack
	{
		FormationBubbleStackSingleType buffs = new FormationBubbleStackSingleType(EffectDef.EffectBuffType.Buff, FormationBubbleStackSingleType.StackLayout.GrowsUp);
		FormationBubbleStackSingleType debuffs = new FormationBubbleStackSingleType(EffectDef.EffectBuffType.Debuff, FormationBubbleStackSingleType.StackLayout.GrowsDown);


		public FormationBubbleStackMobile()
		{
			addChild(buffs);
			addChild(debuffs);
		}

		public override void AddBubble(FormationSlotEffectIndicator bubble)
		{
			if (bubble.GetBuffOrDebuffForTarget() == EffectDef.EffectBuffType.Buff)
				buffs.AddBubble(bubble);
			else
				debuffs.AddBubble(bubble);
			Layout();
		}

		public override void Clear()
		{
			buffs.Clear();
			debuffs.Clear();

			Layout();
		}

		public override void RemoveBubble(FormationSlotEffectIndicator bubble)
		{
			// Removal goes to both stacks, because each stack ignores bubbles it does not hold.
			buffs.RemoveBubble(bubble);
			debuffs.RemoveBubble(bubble);

			Layout();
		}

		private void Layout()
		{
			// Both stacks get the same Y, taken from the debuff stack's height. With two debuffs
			// the height is 10*2+7 = 27, so Y = -13.
			debuffs.Y = (float)-debuffs.DisplayHeight + 14;
			buffs.Y = (float)-debuffs.DisplayHeight + 14;

		}
	}
}
