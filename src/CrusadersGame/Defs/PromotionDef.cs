/*
 * Holds one promotion read from a details dictionary: its ID, a properties dictionary with two
 * localized text entries, its purchase requirements and an optional countdown. ReadData stores the
 * promotion's seconds_left and the local timer reading at load time. TimeLeft and Expired later
 * subtract the whole seconds elapsed since then, so the countdown keeps running without the data
 * being re-read.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Utilities;
namespace CrusadersGame.Defs
{
	public class PromotionDef : Engine.Data.DataDef
	{
		public int PromotionID;
		public Dictionary<string, object> Properties;
		public List<Dictionary<string, object>> PurchaseRequirements = new List<Dictionary<string, object>>();

        protected int readTime = 0;
        protected int timeLeft = 0;
        protected bool hasTimer = false;

		public bool Blocked = false;

		public PromotionDef(Dictionary<string, object> details)
			: base(null)
		{
			if (details != null)
			{
				ReadData(details);
			}
		}

		public bool HasTimer
		{
			get { return hasTimer; }
		}

		public bool Expired
		{
			get
			{
				if (!hasTimer)
					return false;
				return TimeLeft <= 0;
			}
		}

		public int TimeLeft
		{
			get
			{
				// Rounding the current time up, after the read time was rounded down, counts a
				// partial second as elapsed. For example, a read at 10.4 s becomes 10 and a check
				// at 12.1 s becomes 13, so seconds_left 60 gives 57.
				int currentTime = (int)Math.Ceiling(Utils.GetTimer() / 1000d);
				return Math.Max(0, timeLeft - (currentTime - readTime));
			}
		}

		public override void ReadData(Dictionary<string, object> details)
		{
            PurchaseRequirements.Clear();

            PromotionID = SafeRead.Int(details, "promotion_id");
			Properties = SafeRead.DictStrObj(details, "properties");
			List<string> keysToLocalize = new List<string>();
            keysToLocalize.Add("promo_buff_desc");
            keysToLocalize.Add("promo_buff_title");
			CrusadersGameDataSet.LocalizeKeys(keysToLocalize, Properties);

			PurchaseRequirements = SafeRead.ListDictStrObj(details, "purchase_requirements");

            if (Properties.ContainsKey("seconds_left"))
            {
                timeLeft = SafeRead.Int(Properties, "seconds_left");
                readTime = (int)Math.Floor(Utils.GetTimer() / 1000d);
                hasTimer = true;
            }
            else
                hasTimer = false;
		}
	}
}
