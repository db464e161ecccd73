/*
 * Contract for reading and writing typed settings addressed by key paths, with explicit saving.
 */
using System.Collections.Generic;

namespace SettingsPersister
{
  public interface ISettingsPersister
  {
    void Save ();

    T GetValue<T> (IEnumerable<string> keys, T defaultValue = default(T));

    void SetValue<T> (IEnumerable<string> keys, T newValue);
  }
}
