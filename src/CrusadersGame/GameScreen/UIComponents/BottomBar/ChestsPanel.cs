using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Chests tab: a row per kind of chest the player holds, with the count and a button that
	/// opens the chest dialog. The rows follow the chest counts as they change.
	/// </summary>
	public class ChestsPanel : BottomBarPanel
	{
		private const int RowHeight = 55;
		private const int RowWidth = 303;

		private List<InventoryChestItemBox> rows = new List<InventoryChestItemBox>();
		private bool eventsAdded;
		private int currentWidth;
		private int currentHeight = UISettings.BottomBarHeight;

		public ChestsPanel(CrusadersGameController gameController) : base(gameController)
		{
		}

		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			if (!eventsAdded)
			{
				activeCampaignData.UserData.EventDispatcher.ChestsUpdated += ChestsUpdated;
				eventsAdded = true;
			}
			UpdateRows();
		}

		public override void Clear()
		{
			activeCampaignData.UserData.EventDispatcher.ChestsUpdated -= ChestsUpdated;
			eventsAdded = false;
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			currentWidth = width;
			currentHeight = height;
			// Rows fill columns top to bottom, then the next column to the right.
			int rowsPerColumn = System.Math.Max(1, (height - 20) / RowHeight);
			for (int i = 0; i < rows.Count; i++)
			{
				rows[i].X = 10 + (i / rowsPerColumn) * (RowWidth + 10);
				rows[i].Y = 10 + (i % rowsPerColumn) * RowHeight;
			}
		}

		private void ChestsUpdated(UserData userData)
		{
			UpdateRows();
		}

		private void UpdateRows()
		{
			foreach (InventoryChestItemBox row in rows)
			{
				row.RemoveFromParent();
			}
			int i = 0;
			foreach (KeyValuePair<int, int> chestCount in activeCampaignData.UserData.ChestHandler.ChestCounts)
			{
				if (chestCount.Value <= 0)
				{
					continue;
				}
				if (rows.Count <= i)
				{
					rows.Add(new InventoryChestItemBox());
				}
				ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestCount.Key);
				rows[i].Init(chestType.Name + " x" + chestCount.Value, chestType.GraphicID, "Open", OpenChests);
				rows[i].Layout();
				addChild(rows[i]);
				i++;
			}
			Layout(currentWidth, currentHeight);
		}

		private void OpenChests()
		{
			GameDialogs.Instance.ShowOpenChestDialog(null);
		}
	}
}
