/*
 * Base for crafting panels, holding the dialog and controller given by SetController, keeping the
 * last Layout size so subclasses can lay out again later, and offering empty hooks for pausing
 * card effects.
 */
namespace CrusadersGame.Dialogs.Crafting
{
	using Engine.Display;
	using GameScreen;

	public class PanelDisplay : Drawable
	{
		protected CraftingDialog dialog;
		protected CrusadersGameController controller;

		protected int width;
		protected int height;
		public PanelDisplay()
		{

		}

		public void SetController(CraftingDialog dialog, CrusadersGameController controller)
		{
			this.dialog = dialog;
			this.controller = controller;
		}

		public virtual void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public virtual void BlockMaskedCards()
		{

		}
		public virtual void AllowMaskedCards()
		{

		}
	}
}
