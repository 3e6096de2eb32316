/*
 * Chest loot source that always reports its data as ready and runs the given callback at once,
 * skipping a null callback.
 */
using System;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.OpenChest
{
	public class GiftChestLootSource : IChestLootSource
	{
		private bool dataReady = true;
		
		public GiftChestLootSource()
		{
		}

		public bool DataReady
		{
			get
			{
				return dataReady;
			}
		}

		public void AcquireLoot(Action callback)
		{
			if (callback != null)
			{
				callback();
			}
		}
	}
}
