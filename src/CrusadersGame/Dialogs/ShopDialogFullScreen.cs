using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The shop as the large layout opens it (UISettings.LargeShopDialog).
	/// </summary>
	public class ShopDialogFullScreen : ShopDialog
	{
		public ShopDialogFullScreen(Drawable parentClip) : base(parentClip)
		{
		}
	}
}
