/*
 * A mutable bag of file-picker options implementing IBaseSettingValue, with no validation in any
 * setter.
 */
using DevicePluginInterface.Settings;

namespace DeviceSettingTypes.FilePickerSettingValue
{
  public class FilePickerSettingValue : IBaseSettingValue
  {
    /// <summary>
    /// The button caption starts as "Browse..." until a caller assigns another value.
    /// </summary>
    private string buttonText = "Browse...";
    /// <summary>
    /// Starts true, so a new instance has file-existence checking on unless it is set to false.
    /// </summary>
    private bool checkFileExists = true;

    public string FileName { get; set; }

    public string DefaultFileName { get; set; }

    public string DefaultExt { get; set; }

    public string Filter { get; set; }

    /// <summary>
    /// Has no initializer, so it stays 0 until assigned.
    /// </summary>
    public int FilterIndex { get; set; }

    public bool CheckFileExists
    {
      get
      {
        return this.checkFileExists;
      }
      set
      {
        this.checkFileExists = value;
      }
    }

    public string InitialDirectory { get; set; }

    public string DialogTitle { get; set; }

    public string ButtonText
    {
      get
      {
        return this.buttonText;
      }
      set
      {
        this.buttonText = value;
      }
    }
  }
}
