using System.Collections.Generic;
using CrusadersGame.User;
using UnityEngine;

namespace CrusadersGame.Dialogs.OpenChest
{
	/// <summary>
	/// What a dragged chest reports to: the drag and the drop, the loot arriving, the opening
	/// animation starting and ending, and a plain click.
	/// </summary>
	public interface IDragChestReceiver
	{
		void Dragging(DragChest chest, Vector2 curPos);
		void Dropped(DragChest chest, Vector2 curPos);
		void DataAcquired(List<UserLootHandler.ChestLootDetails> loot);
		void ChestAnimationStarted();
		void ChestAnimationComplete();
		void ChestClicked(DragChest chest);
	}
}
