using System;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs.PackageDeals
{
	/// <summary>
	/// One package deal: what it gives, what it is worth and costs, and the time it has left.
	/// Buying goes to the store; the callback gets whether the purchase went through (false when
	/// the dialog is just closed).
	/// </summary>
	public class PackageDealsDialog : Dialog
	{
		private PackageDealsSingleLayout layout = new PackageDealsSingleLayout();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		private StackDisplayNotificationBase notification;
		private Action<bool> callback;
		private bool answered;

		public PackageDealsDialog(Drawable parentClip) : base(parentClip)
		{
			name = "PackageDealsDialog";
			DialogWidth = 960;
			DialogHeight = 540;

			addChild(layout);
			layout.OnPurchase = PurchaseClicked;

			closeButton.X = DialogWidth - closeButton.Width - 15;
			closeButton.Y = 15;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);
		}

		public void Show(UserPackageDealsHandler.PackageDealDetails details, StackDisplayNotificationBase notification, Action<bool> callback)
		{
			this.notification = notification;
			this.callback = callback;
			answered = false;

			layout.Init(this, details);
			ShowDialog();
		}

		private void PurchaseClicked(UserPackageDealsHandler.PackageDealDetails details)
		{
			CrusadersGameController controller = UserData.Instance.GameRef.GetGameScreen().gameController;
			controller.PaymentsController.MakePurchase(details.PremiumItem.ID, PurchaseFinished);
		}

		private void PurchaseFinished(bool success)
		{
			if (success)
			{
				Answer(true);
				Hide();
			}
		}

		private void ClickedClose()
		{
			Answer(false);
			Hide();
		}

		public override void BackPressed()
		{
			ClickedClose();
		}

		private void Answer(bool bought)
		{
			if (answered)
			{
				return;
			}
			answered = true;
			if (callback != null)
			{
				callback(bought);
			}
		}
	}
}
