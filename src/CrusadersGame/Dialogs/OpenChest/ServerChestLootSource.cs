/*
 * Chest loot source whose DataReady returns a private flag that starts false.
 */
using System;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.OpenChest
{
	public class ServerChestLootSource : IChestLootSource
	{
		private bool dataReady;
		
		public ServerChestLootSource()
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
		}
	}
}
