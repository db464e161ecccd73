/*
 * Keeps per-device parameter values in an XML file with a deviceSettings root carrying
 * formatVersion "2.0". Under the root, each device element is keyed by productId and holds
 * parameterValue elements keyed by id. The constructor loads the file, or replaces it with an
 * empty document and writes it out. DeviceInSettingsXML and DeviceToSettingsXML check for and add
 * a device. ChangeSettingsValue and GetSettingsValue then need that device to be present. Every
 * change rewrites the whole file at once.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace PelleNex
{
    class Settings
    {
        /// <summary>
        /// Path of the settings file; it is read once in the constructor and overwritten on every
        /// save.
        /// </summary>
        private string m_SettingsFileXML;
        /// <summary>
        /// In-memory copy of the file that every query and change works on.
        /// </summary>
        private XDocument m_settingsDoc;

        internal Settings(string settingsFileXML)
        {
            // Load or create the device settings file
            m_SettingsFileXML = settingsFileXML;
            // A missing file, unreadable XML, or a missing root or formatVersion attribute (a null
            // dereference) all land in the catch, which rebuilds an empty document.
            try
            {
                this.m_settingsDoc = XDocument.Load(m_SettingsFileXML);
                // Any version other than "2.0" counts as unusable, and the file is replaced, so
                // all of its stored device values are dropped.
                if (
                    (this.m_settingsDoc.Element("deviceSettings").Attribute("formatVersion").Value != "2.0")
                   )
                {
                    CreateSettingsDoc();
                }
            }
            catch
            {
                CreateSettingsDoc();
            }
        }

        /// <summary>
        /// Builds a document with just the root and version attribute, writes it, then tries to
        /// widen the file's permissions.
        /// </summary>
        private void CreateSettingsDoc()
        {
            // The settings file did not exists, create a new one
            m_settingsDoc = new XDocument ( 
                new XDeclaration("1.0","utf-8",""),
                new XComment("Device settings XML file"),
                new XElement("deviceSettings",
                    new XAttribute("formatVersion", "2.0")
                    )
                );
         
            // Saving comes before the permission change because the file must exist before its
            // access control can be read and set; a failure here escapes to the constructor's
            // caller.
            SaveSettings();
            try
            {
                FileInfo fileInfo = new FileInfo(m_SettingsFileXML);
                var fSec = fileInfo.GetAccessControl();
                // Adds an allow rule giving the Users group full control; if any of these steps
                // fails, the error is swallowed and the file keeps its existing permissions.
                fSec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Users", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                fileInfo.SetAccessControl(fSec);
            }
            catch
            {
                // ignore errors
            }
        }

        /// <summary>
        /// Writes the whole document, so each single value change rewrites the full file.
        /// </summary>
        private void SaveSettings()
        {
            m_settingsDoc.Save(m_SettingsFileXML);
        }

       

        /// <summary>
        /// Returns true when at least one device element has this productId; any failure, such as a
        /// device element with no productId attribute, becomes a DeviceSettingsFileException.
        /// </summary>
        internal bool DeviceInSettingsXML(string productId)
        {
            // Check if a device is stored in the settings xml
            try 
            {
                var query = from device in this.m_settingsDoc.Element("deviceSettings").Elements("device")
                            where device.Attribute("productId").Value == productId
                            select device;

                // Count() walks all the matches, so duplicate device entries still give true.
                return query.Count() > 0;
            }
            catch
            {
                throw new DeviceSettingsFileException("Error matching device");
            }
        }

        /// <summary>
        /// Appends a new device element without checking for an existing one, so two calls leave
        /// two elements, and later lookups read values from the first.
        /// </summary>
        internal void DeviceToSettingsXML(string productId, DeviceParameter[] deviceParameters)
        {
            // Add a device to the settings xml
            // Parameter values are stored in the parameterValues element
            try
            {
                XElement newDevice = new XElement("device",
                    new XAttribute("productId", productId),
                    new XElement("parameterValues")
                    );

                // Only parameters flagged isPersistedByPc get an entry, seeded with their default
                // value as element text: a default of true is stored as "true", and 5 as "5".
                foreach (DeviceParameter parm in deviceParameters)
                {
                    // Check if parameter values are to be saved in settings XML and add them if true
                    if (parm.parameterAttributes.isPersistedByPc)
                    {
                        newDevice.Element("parameterValues").Add (
                            new XElement("parameterValue",
                                new XAttribute("id", parm.id),
                                parm.defaultValue
                                )
                            );
                    }
                }

                // Save the complete device element in the deviceSettings element
                this.m_settingsDoc.Element("deviceSettings").Add(newDevice);
                // The new device is written to disk before the method returns.
                SaveSettings();
            }
            catch
            {
                throw new DeviceSettingsFileException("Error adding device");
            }
            
        }

        // pass settings XML this particular device's parameter values are in
        // pass the index of the parameter
        // pass the value
        internal void ChangeSettingsValue(string productId, int parameterId, object value)
        {
            try
            {
                // The query is deferred and runs again at each Count, Elements and First call
                // below.
                var queryDevice = from device in this.m_settingsDoc.Element("deviceSettings").Elements("device")
                                    where device.Attribute("productId").Value == productId
                                    select device;

                if (queryDevice.Count() > 0)
                {
                    // Ids are matched as text, so parameter 12 matches only id="12", and every
                    // device element with this productId is searched.
                    var queryParId = from parId in queryDevice.Elements("parameterValues").Elements("parameterValue")
                                where parId.Attribute("id").Value == parameterId.ToString()
                                select parId;

                    if (queryParId.Count() > 0)
                    {
                        // Booleans and ints are compared with the stored text first, and the file
                        // is written only when the value differs; stored text that does not parse
                        // throws and is wrapped below.
                        if (value.GetType() == typeof(bool))
                        {
                            if (Boolean.Parse (queryParId.First<XElement>().Value) != (bool)value)
                            {
                                // value changed
                                queryParId.First<XElement>().SetValue(value); 
                                SaveSettings();
                            }
                        }
                        else if (value.GetType() == typeof(int))
                        {
                            // For example, if the stored text is "3" and the value is 3, nothing
                            // is written; a value of 4 replaces the text and saves.
                            if (Int32.Parse(queryParId.First<XElement>().Value) != (int)value)
                            {
                                // value changed
                                queryParId.First<XElement>().SetValue(value);
                                SaveSettings();
                            }
                        }
                        else if (value.GetType() == typeof(string))
                        {
                            // Strings are always written and saved, even when unchanged; values of
                            // any other runtime type, such as a byte, match none of the branches
                            // and are not written, and a null value fails at GetType.
                            queryParId.First<XElement>().SetValue(value);
                            SaveSettings();
                        }
                    }
                    else
                    {
                        // An id with no stored entry is added to the first matching device with
                        // the given value, whatever its type, and saved.
                        queryDevice.First<XElement>().Element("parameterValues").Add(
                            new XElement("parameterValue",
                                new XAttribute("id", parameterId),
                                value
                                )
                            );
                        SaveSettings();
                    }
                }
                else
                {
                    // should not happen, something should be wrong
                    throw new DeviceSettingsFileException("Device not found in ChangeSettingsValue");
                }
            }
            catch
            {
                // Every failure, including the device-not-found throw just above, reaches the
                // caller with this message.
                throw new DeviceSettingsFileException("Error matching device in ChangeSettingsValue");
            }
        }

        // pass settings XML this particular device's parameter values are in
        // pass the index of the parameter
        // Return: default or actual value stored in XML
        internal object GetSettingsValue(string productId, int parameterId, DeviceDataType deviceDataType, object defaultValue)
        {
            // Returns the stored value parsed for the given data type, or creates the entry from
            // defaultValue when it is absent; the device must already exist.
            try
            {
                var queryDevice = from device in this.m_settingsDoc.Element("deviceSettings").Elements("device")
                                    where device.Attribute("productId").Value == productId
                                    select device;

                if (queryDevice.Count() > 0)
                {
                    var queryParId = from parId in queryDevice.Elements("parameterValues").Elements("parameterValue")
                                where parId.Attribute("id").Value == parameterId.ToString()
                                select parId;

                    if (queryParId.Count() > 0)
                    {
                        // Byte, Int16 and Int32 all parse as Int32, so a stored "200" for a Byte
                        // parameter comes back as a boxed int 200.
                        switch (deviceDataType)
                        {
                            case DeviceDataType.Boolean :
                                // Boolean.Parse ignores case, so both "true" and "True" read as
                                // true.
                                return Boolean.Parse (queryParId.First<XElement>().Value);
                            case DeviceDataType.Byte :
                            case DeviceDataType.Int16 :
                            case DeviceDataType.Int32 :
                                return Int32.Parse(queryParId.First<XElement>().Value);
                            case DeviceDataType.String :
                                return queryParId.First<XElement>().Value;
                            default:
                                // ByteArray, the zero-terminated strings, Binary and Void return
                                // defaultValue and ignore any stored text.
                                return defaultValue;
                        }
                        
                        
                    }
                    else
                    {
                        // The value has not been set, add it with the init value
                        queryDevice.First<XElement>().Element("parameterValues").Add(
                            new XElement("parameterValue",
                                new XAttribute("id", parameterId),
                                defaultValue
                                )
                            );
                        // The entry is saved even for data types that the switch above would never
                        // read back.
                        SaveSettings();
                        return defaultValue;
                    }
                }
                else
                {
                    // should not happen, something should be wrong
                    throw new DeviceSettingsFileException("Device not found in GetSettingsValue");
                }
            }
            catch
            {
                // As in ChangeSettingsValue, callers see only this message, whatever the cause.
                throw new DeviceSettingsFileException("Error matching device in GetSettingsValue");
            }
        }

    }
}
