/*
 * Base for definition records built from deserialized JSON dictionaries. Subclasses fill their
 * fields, including ID, in ReadData, which the constructor calls only when it is given data.
 */
using System;
using System.Collections.Generic;

using Engine.Utilities;

namespace Engine.Data
{
  public abstract class DataDef
  {
    public int ID;

    public DataDef(Dictionary<string, object> data = null)
    {
      if (data != null)
        ReadData(data);
    }

    /// <summary>
    /// Maps an index into the order Enum.GetValues returns. For an enum of A, B and C, 1 gives B
    /// and 3 gives defaultValue; a type that is not an enum gives default(TEnum).
    /// </summary>
    public static TEnum ReadEnum<TEnum>(int val, TEnum defaultValue) where TEnum : struct
    {
      var fields = typeof(TEnum);
      if (!fields.IsEnum)
      {
        return default(TEnum);
      }
      var values = Enum.GetValues(typeof(TEnum));
      if (val < 0 || val >= values.Length)
      {
        return defaultValue;
      }

      return (TEnum)values.GetValue(val);
    }

    public abstract void ReadData(Dictionary<string, Object> data);

    public virtual void AllDataLoaded() { }
  }
}
