using System;
using System.Collections.Generic;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Picks how many levels a level-up button buys: x1, x10, x25, x100 and, once the
	/// "max_all_levels" talent is active, Max (up to the hero level cap). The button shows the
	/// current choice; clicking it opens the choices above or below it.
	/// </summary>
	public class BuyLevelMultiplySelector : Drawable
	{
		public enum ExpandDirection
		{
			UP,
			DOWN
		}

		private const int OptionGap = 2;

		public Action<int> OnMultiplierSelected;

		private ExpandDirection expandDirection;
		private DrawableButton button = new DrawableButton("UI_GenericGreenButton", string.Empty);
		private Drawable optionsHolder = new Drawable();
		private List<DrawableButton> optionButtons = new List<DrawableButton>();
		private List<int> optionAmounts = new List<int>();
		private CrusadersGameController controller;
		private bool maxButtonAdded;
		private int selected = 1;

		public BuyLevelMultiplySelector(ExpandDirection expandDirection)
		{
			this.expandDirection = expandDirection;
			addChild(button);
			button.OnClick = ButtonClicked;

			AddOption("x1", 1);
			AddOption("x10", 10);
			AddOption("x25", 25);
			AddOption("x100", 100);
			ShowSelected();
		}

		public DrawableButton Button
		{
			get { return button; }
		}

		public void Init(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		/// <summary>
		/// Adds the Max choice once the talent that allows it is active.
		/// </summary>
		public void InitBuyMaxButtons()
		{
			if (!maxButtonAdded && controller != null && controller.UserData.TalentHandler.IsFeatureActive("max_all_levels"))
			{
				maxButtonAdded = true;
				AddOption("Max", MaxAmount);
			}
		}

		/// <summary>
		/// Shows amount as the current choice without raising OnMultiplierSelected, so two
		/// selectors can mirror each other.
		/// </summary>
		public void MultiplierSelected(int amount)
		{
			selected = amount;
			ShowSelected();
		}

		/// <summary>
		/// Max buys up to the hero level cap; the level-up buttons stop at what gold allows.
		/// </summary>
		private int MaxAmount
		{
			get { return controller.ActiveCampaignData.HeroHandler.MaxHeroLevel; }
		}

		private void AddOption(string label, int amount)
		{
			DrawableButton option = new DrawableButton("UI_GenericGreenButton", string.Empty);
			option.SetButtonText(label, "Grobold14", "left", 1f);
			option.OnClick = delegate { OptionClicked(amount); };
			optionButtons.Add(option);
			optionAmounts.Add(amount);
			optionsHolder.addChild(option);
			LayoutOptions();
		}

		private void LayoutOptions()
		{
			// Options stack away from the button, nearest first.
			float step = 0;
			foreach (DrawableButton option in optionButtons)
			{
				option.X = 0;
				step += option.Height + OptionGap;
				option.Y = expandDirection == ExpandDirection.UP ? -step : button.Height + step - option.Height;
			}
		}

		private void ShowSelected()
		{
			string label = "x" + selected;
			if (maxButtonAdded && selected == MaxAmount)
			{
				label = "Max";
			}
			button.SetButtonText(label, "Grobold14", "left", 1f);
		}

		private void ButtonClicked()
		{
			if (optionsHolder.Parent != null)
			{
				removeChild(optionsHolder);
			}
			else
			{
				addChild(optionsHolder);
			}
		}

		private void OptionClicked(int amount)
		{
			removeChild(optionsHolder);
			selected = amount;
			ShowSelected();
			if (OnMultiplierSelected != null)
			{
				OnMultiplierSelected(amount);
			}
		}
	}
}
