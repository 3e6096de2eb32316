/*
 * Base class for bottom bar panels: it keeps the controller from construction and the campaign
 * data from Init, and attaches to or detaches from the bar on Show and Hide. Layout, Clear and
 * Update are empty hooks for subclasses.
 */
using CrusadersGame.GameScreen.UIComponents;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BottomBarPanel : Drawable
	{
		protected ActiveCampaignData activeCampaignData;
		protected CrusadersGameController gameController;

		public BottomBarPanel(CrusadersGameController gameController)
		{
			this.gameController = gameController;
		}

		public CrusadersGameController GameController
		{
			get
			{
				return gameController;
			}
		}

		public virtual void Init(ActiveCampaignData activeCampaignData)
		{
			this.activeCampaignData = activeCampaignData;
		}
		
		public virtual void Layout(int width, int height)
		{

		}
		
		public virtual void Show(Drawable parentClip)
		{
			parentClip.addChild(this);
		}

		public virtual void Hide()
		{
			if (Parent != null)
			{
				Parent.removeChild(this);
			}
		}

		public virtual void Clear()
		{

		}

		public virtual void Update(float timeElapsed)
		{

		}
	}
}
