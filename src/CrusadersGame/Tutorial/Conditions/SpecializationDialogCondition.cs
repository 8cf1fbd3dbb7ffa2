/*
 * True while a dialog with the specialization dialog's full type name is active on the dialogs
 * layer. DialogCondition supplies the re-check on active dialog changes.
 */
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Tutorial.Conditions
{
	public class SpecializationDialogCondition : DialogCondition
	{
		public SpecializationDialogCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.Specialization.SpecializationDialog", DialogManager.UseLayer.Dialogs) != null;
		}
	}
}
