/*
 * Keeps a read-only list of strings and a single string value, both set once in the constructor
 * and exposed through IBaseSettingValue.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace DeviceSettingType.DeleteListSettingValue
{
   public class DeleteListSettingValue:IBaseSettingValue
   {
      public DeleteListSettingValue(List<string> values,string value)
      {
         // The wrapper does not copy the list, so changes the caller later makes to it still
         // appear in Values; a null list throws.
         Values = new ReadOnlyCollection<string>(values);
         Value = value;
      }

      public ReadOnlyCollection<string> Values { get; private set; }

      public string Value { get; private set; }
   }
}
