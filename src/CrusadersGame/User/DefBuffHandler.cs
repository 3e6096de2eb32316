using System;
using System.Collections.Generic;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.User
{
	/// <summary>
	/// Holds the buff effects aimed at defs of one kind (abilities, upgrades, formation
	/// abilities). Effects added to the handler itself apply to every def; each def also gets its
	/// own collection, whose parent is the handler's, for effects aimed at that def alone.
	/// </summary>
	public class DefBuffHandler<T> : IEffectTargetFromDefID where T : class
	{
		/// <summary>
		/// The effects aimed at one def.
		/// </summary>
		public class DefEffects : IEffectOwner, ISource<T>
		{
			private EffectCollection effects;
			private DefBuffHandler<T> handler;

			public int DefID { get; private set; }

			public DefEffects(DefBuffHandler<T> handler, int defID)
			{
				this.handler = handler;
				DefID = defID;
				effects = new EffectCollection(handler.activeCampaign, this, handler.effects);
			}

			public EffectCollection Effects
			{
				get { return effects; }
			}

			public T GetAs()
			{
				return handler.getDef(DefID);
			}
		}

		private ActiveCampaignData activeCampaign;
		private Func<int, T> getDef;
		private EffectCollection effects;
		private Dictionary<int, DefEffects> effectsByDefID = new Dictionary<int, DefEffects>();

		public DefBuffHandler(ActiveCampaignData activeCampaign, Func<int, T> getDef)
		{
			this.activeCampaign = activeCampaign;
			this.getDef = getDef;
			effects = new EffectCollection(activeCampaign, this);
		}

		/// <summary>
		/// Effects that apply to every def of this kind.
		/// </summary>
		public EffectCollection Effects
		{
			get { return effects; }
		}

		public IEffectOwner GetEffectsByDefID(int id)
		{
			return GetEffectsByDefID(id, true);
		}

		/// <summary>
		/// The effects aimed at one def. With create false, a def that has none yet gives null.
		/// </summary>
		public IEffectOwner GetEffectsByDefID(int id, bool create)
		{
			if (!effectsByDefID.ContainsKey(id))
			{
				if (!create)
					return null;
				effectsByDefID[id] = new DefEffects(this, id);
			}
			return effectsByDefID[id];
		}

		/// <summary>
		/// Drops every effect, the shared ones and those of each def.
		/// </summary>
		public void Clear()
		{
			foreach (DefEffects defEffects in effectsByDefID.Values)
				defEffects.Effects.ClearEffects();
			effectsByDefID.Clear();
			effects.ClearEffects();
		}
	}
}
