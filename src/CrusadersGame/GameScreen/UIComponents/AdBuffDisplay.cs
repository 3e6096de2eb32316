using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// Box under the top bar for the ad DPS buff. While the buff runs it shows the buff's icon
	/// and the time left; otherwise, when an ad can be watched, it offers one, and a click opens
	/// the buff dialog at its ad offers. With neither it takes itself out of its holder.
	/// </summary>
	public class AdBuffDisplay : Drawable
	{
		private Drawable holder;
		private ActiveCampaignData activeCampaignData;

		private Drawable background = new Drawable("BuffDropdown");
		private UniformScaledGraphic buffIcon = new UniformScaledGraphic(40, 40, 1f);
		private Drawable text = new Drawable();
		private SimpleTimer refreshTimer = new SimpleTimer();
		private bool showing;
		private bool eventsAdded;

		public AdBuffDisplay(Drawable holder)
		{
			this.holder = holder;
			background.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			background.Width = 200;
			background.Height = 50;
			addChild(background);
			addChild(buffIcon);
			addChild(text);
			buffIcon.MouseEnabled = false;
			text.MouseEnabled = false;
			buffIcon.X = 5;
			buffIcon.Y = 5;
			text.X = 50;

			background.Events.MouseClick += Clicked;
		}

		/// <summary>
		/// True while the box is in its holder.
		/// </summary>
		public bool Showing
		{
			get { return showing; }
		}

		public void Init(ActiveCampaignData activeCampaignData)
		{
			this.activeCampaignData = activeCampaignData;
			if (!eventsAdded)
			{
				activeCampaignData.UserData.EventDispatcher.BuffActivated += BuffActivatedEvent;
				activeCampaignData.UserData.EventDispatcher.BuffExpired += BuffExpiredEvent;
				eventsAdded = true;
			}
			// The time left and the ad offer are checked once a second.
			refreshTimer.Start(1f, Refresh, true);
			Refresh();
		}

		private void BuffActivatedEvent(UserData e, BuffDef data)
		{
			Refresh();
		}

		private void BuffExpiredEvent(UserData e)
		{
			Refresh();
		}

		private void Refresh()
		{
			BuffDef adBuff = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
			if (adBuff != null && adBuff.RemainingTime > 0)
			{
				buffIcon.SetGraphicByID(adBuff.Graphic);
				addChild(buffIcon);
				text.SetText(adBuff.Name + "\n" + Utils.FormatTime((long)adBuff.RemainingTime), "Grobold14", "left", 1f);
				Show(true);
			}
			else if (IncentivizedAdsManager.Instance.AdAvailable)
			{
				removeChild(buffIcon);
				text.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Grobold14", "left", 1f);
				Show(true);
			}
			else
			{
				Show(false);
			}
			text.Y = (background.Height - text.TextHeight) / 2;
		}

		private void Show(bool show)
		{
			showing = show;
			if (show)
			{
				if (Parent == null)
				{
					holder.addChild(this);
				}
			}
			else
			{
				RemoveFromParent();
			}
		}

		private void Clicked(Drawable e)
		{
			BuffDialog buffDialog = (BuffDialog)GameDialogs.Instance.ShowBuffDialog(activeCampaignData.UserData.GameRef.GetGameScreen().gameController);
			buffDialog.OpenAdIconDropDown();
		}
	}
}
