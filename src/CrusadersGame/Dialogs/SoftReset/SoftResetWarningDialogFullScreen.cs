using Engine.Display;

namespace CrusadersGame.Dialogs.SoftReset
{
	/// <summary>
	/// The reset warning as the mobile layout opens it (UISettings.MobileSoftResetWarning).
	/// </summary>
	public class SoftResetWarningDialogFullScreen : SoftResetWarningDialog
	{
		public SoftResetWarningDialogFullScreen(Drawable parentClip) : base(parentClip)
		{
		}
	}
}
