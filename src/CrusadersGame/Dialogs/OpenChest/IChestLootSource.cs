using System;

namespace CrusadersGame.Dialogs.OpenChest
{
	/// <summary>
	/// Where an opened chest's loot comes from; AcquireLoot calls back once DataReady.
	/// </summary>
	public interface IChestLootSource
	{
		bool DataReady { get; }

		void AcquireLoot(Action callback);
	}
}
