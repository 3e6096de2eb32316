/*
 * Merges lists of record dictionaries into definition collections. It builds a DataDef for each
 * new record and re-reads existing ones in place, so references held elsewhere stay valid. Lists
 * match records by ID, and dictionaries match by ID or by a named key field. ReadData is an empty
 * hook that subclasses use to route each section of the definitions to these methods.
 */
using System;
using System.Collections.Generic;

using Engine.Core;
using Engine.Utilities;

namespace Engine.Data
{
	public class GameDataSet
	{
		public GameDataSet()
		{
		}

		public void AddRecordSet<T>(List<Dictionary<string, Object>> records, List<T> defs) where T : DataDef, new()
		{
			for (int i = 0; i < records.Count; i++)
				AddOrUpdateRecordList(records[i], defs);
		}

		public void AddRecordSet<T>(List<Dictionary<string, Object>> records, List<T> defs, Dictionary<int, T> defsByID) where T : DataDef, new()
		{
			for (int i = 0; i < records.Count; i++)
			{
				T def = AddOrUpdateRecordList(records[i], defs);

				// When the dictionary already holds the object found in the list, ReadData runs on
				// it a second time with the same record.
				if (defsByID.ContainsKey(def.ID))
				{
					T def2 = defsByID[def.ID];
					def2.ReadData(records[i]);
				}
				else
				{
					defsByID[def.ID] = def;
				}
			}
		}

    public void AddRecordSet<T,TKey>(List<Dictionary<string, Object>> records, string keyName, Dictionary<TKey, T> defsByKey) where T : DataDef, new()
    {
      for (int i = 0; i < records.Count; i++)
      {
        if (!records[i].ContainsKey( keyName ))
          continue;

        // Records without the key field are skipped. Convert.ChangeType turns the raw JSON value
        // into the key type, for example a parsed long 7 into an int key 7.
        TKey key = (TKey)Convert.ChangeType(records[i][keyName], typeof(TKey));

        if (defsByKey.ContainsKey(key))
        {
          var def = defsByKey[key];
          def.ReadData(records[i]);
        }
        else
        {
          var newDef = new T();
          newDef.ReadData(records[i]);
          defsByKey[key] = newDef;
        }
      }
    }

    public void AddRecordSet<T, TKey>(List<Dictionary<string, Object>> records, List<T> defs, string keyName, Dictionary<TKey, T> defsByKey) where T : DataDef, new()
    {
      for (int i = 0; i < records.Count; i++)
      {
        if (!records[i].ContainsKey(keyName))
          continue;

        TKey key = (TKey)Convert.ChangeType(records[i][keyName], typeof(TKey));
        var def = AddOrUpdateRecordList(records[i], defs);

        if (defsByKey.ContainsKey(key))
        {
          var def2 = defsByKey[key];
          def2.ReadData(records[i]);
        }
        else
        {
          defsByKey[key] = def;
        }
      }
    }

		/// <summary>
		/// Builds a temporary definition only to learn the record's ID, then searches the list
		/// linearly. On a match, the existing object re-reads the data and is returned, and the
		/// temporary one is dropped. Otherwise the temporary one is appended. Example: if the list
		/// already holds ID 3, a record with ID 3 updates and returns that same object.
		/// </summary>
		public T AddOrUpdateRecordList<T>(Dictionary<string, Object> data, List<T> defs) where T : DataDef, new()
		{
			T def = new T();
			def.ReadData(data);

			for (int i = 0; i < defs.Count; i++)
			{
				if (defs[i].ID == def.ID)
				{
					T def2 = defs[i];
					def2.ReadData(data);
					return defs[i];
				}
			}

			defs.Add(def);
			return def;
		}

		public virtual void ReadData(Dictionary<string, Object> details) { }
	}
}
