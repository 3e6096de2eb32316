using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// One target of a formation ability effect. It is written either as a target key string
	/// ("col", "crusader,12", ...; see FormationDef.ProcessTargetsFromKey) or as a dictionary whose
	/// "target" holds the key and whose other entries are the key's options.
	/// </summary>
	public class FormationAbilityTargetDef
	{
		private string name;
		private Dictionary<string, object> data;

		public FormationAbilityTargetDef(object target)
		{
			if (target is Dictionary<string, object>)
			{
				data = (Dictionary<string, object>)target;
				name = data.ContainsKey("target") ? SafeRead.GetString(data, "target") : null;
			}
			else
			{
				data = new Dictionary<string, object>();
				name = target as string;
			}
		}

		/// <summary>
		/// The target key with its comma parameters, or null.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		public Dictionary<string, object> Data
		{
			get { return data; }
		}

		public bool IsSelf
		{
			get { return name == "self"; }
		}

		/// <summary>
		/// The formation slots this target picks, seen from the ability's slot.
		/// </summary>
		public IEnumerable<FormationSlot> GetTargetSlots(Formation formation, FormationSlot baseSlot, FormationDef.TargetState state)
		{
			if (name == null || name == "global" || name == "area")
				return Enumerable.Empty<FormationSlot>();

			return formation.Def.ProcessTargetsFromKey(formation, name, baseSlot.SlotDef, data, state).Select(formation.GetSlotFromDef);
		}

		/// <summary>
		/// Targets that are no formation slot: "global" is the whole campaign, "area" the area
		/// and its monsters.
		/// </summary>
		public IEnumerable<IEffectOwner> GetOtherTargets(CrusadersGameController controller)
		{
			if (name == "global")
				return new IEffectOwner[] { controller.ActiveCampaignData };
			if (name == "area")
				return new IEffectOwner[] { controller.Area };
			return Enumerable.Empty<IEffectOwner>();
		}
	}
}
