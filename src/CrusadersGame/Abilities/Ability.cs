namespace CrusadersGame.Abilities
{
	using System;
	using System.Globalization;
	using CrusadersGame.Actions;
	using CrusadersGame.Defs;
	using CrusadersGame.GameScreen;

	/// <summary>
	/// One use of a hero's ability (from the ability bar). Execute starts it; OnDone fires once it
	/// has run its course, which frees the ability to be used again.
	/// </summary>
	public abstract class Ability : GameAction
	{
		protected ActiveCampaignData activeCampaign;
		protected AbilityDef def;
		protected Hero parent;

		/// <summary>
		/// The values of the ability's effect string after its key.
		/// </summary>
		protected string[] effectParams = new string[0];

		public Action<Ability> OnDone;

		public AbilityDef Def { get { return def; } }

		public void Init(ActiveCampaignData activeCampaign, AbilityDef def, Hero parent = null)
		{
			this.activeCampaign = activeCampaign;
			this.def = def;
			this.parent = parent;

			string[] parts = def.EffectString.Split(',');
			effectParams = new string[parts.Length - 1];
			Array.Copy(parts, 1, effectParams, 0, effectParams.Length);
		}

		public abstract bool Execute(CrusadersGameController controller);

		/// <summary>
		/// The multiplier that the heroes, synergies and a pending next-ability multiplier give
		/// this ability.
		/// </summary>
		protected double Bonus
		{
			get { return activeCampaign.UserData.AbilityHandler.GetCurrentBonus(def.ID); }
		}

		/// <summary>
		/// The buffed duration in seconds; not above 0 for an instant ability.
		/// </summary>
		protected float Duration
		{
			get { return activeCampaign.UserData.AbilityHandler.GetBuffedDurationTime(def); }
		}

		/// <summary>
		/// A number from the effect string, or the default when it has no such value.
		/// </summary>
		protected double GetParam(int index, double defaultValue)
		{
			double value;
			if (index < effectParams.Length && double.TryParse(effectParams[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			return defaultValue;
		}

		protected void Done()
		{
			if (OnDone != null)
			{
				OnDone(this);
			}
		}
	}
}
