using Engine.Display;

namespace CrusadersGame.Dialogs.EarnChest
{
	/// <summary>
	/// The chest that an area drops, shown on the UI layer where its goober lay while the
	/// EarnedChestDialog announces it.
	/// </summary>
	public class EarnedChest : Drawable
	{
		private UniformScaledGraphic chestGraphic = new UniformScaledGraphic(120, 120);

		public EarnedChest()
		{
			name = "EarnedChest";
			// Only shown: clicks go to the dialog beneath, its OK button among them.
			MouseChildren = false;
			addChild(chestGraphic);
		}

		/// <summary>
		/// Readies the chest for another showing: full size, fully shown, with the normal chest
		/// graphic until the dialog sets the graphic of the chest type earned.
		/// </summary>
		public void Init()
		{
			ScaleX = 1;
			ScaleY = 1;
			Alpha = 1;
			chestGraphic.SetGraphicByName("UI_Chest");
		}

		public void SetChestGraphic(int graphicId)
		{
			chestGraphic.SetGraphicByID(graphicId);
		}
	}
}
