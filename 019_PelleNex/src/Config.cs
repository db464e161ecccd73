/*
 * Builds the program's in-memory description of configurable parameters and devices from a
 * deviceParameters XML document. The constructor works in two stages, in a fixed order. First it
 * reads the XML into private records that hold only strings (ParameterXML, DeviceXML,
 * DeviceParamXML and the command records), checking structure and resolving deviceAs/childDeviceAs
 * inheritance. Then it converts those strings into typed ParameterAttributes and DeviceAttributes
 * arrays, parsing hex, integers, booleans and enum names. Device parameters are linked to the
 * global parameter list by name, and a final pass copies per-device flags onto each linked
 * ParameterAttributes. Structural problems are reported with DeviceParametersFileException and
 * unparsable values with AddressTypeValueException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PelleNex
{
    /// <summary>
    /// All the work happens in the constructor. Afterwards the results are read from the public
    /// arrays and FileVersion, and nothing in this class reads the document again.
    /// </summary>
    internal class Config
    {
        /// <summary>
        /// Raw text of one global parameter element, with attribute defaults already filled in by
        /// GetParametersXML. ConvertXMLparameters turns it into ParameterAttributes, which requires
        /// id and name to each be unique across the file.
        /// </summary>
        private struct ParameterXML
        {
            public string id;
            public string name;
            public string eventAtt;
            public string setting;
            public string reqConHeadset;
            public string uiLabel;
            public string description;
            public string datatype;
            public string access;
            public string hidden;
        }

        /// <summary>
        /// Raw attributes of a parameter's single hidCommand element. page and usage stay hex text
        /// until HexStringToUshort runs in ConvertXMLhidCommand. Because this is a class, a
        /// parameter without a HID command is represented by null.
        /// </summary>
        private class HidCommandXML
        {
            public string usageType;
            public string reportType;
            public string absolute;
            public string page;
            public string usage;
        }

        /// <summary>
        /// Raw attributes of one gnpCommand element plus the text of its basePacket child element.
        /// The numeric fields are hex byte strings such as "0x1F", and basePacket is a
        /// dot-separated list of hex bytes.
        /// </summary>
        private class GnpCommandXML
        {
            public string attribute;
            public string mainCmd;
            public string subCmd;
            public string type;
            public string lengthField;
            public string dataStart;
            public string dataLength;
            public string fileName;
            public string toPC;
            public string basePacket;
        }

        /// <summary>
        /// One parameter as configured on one device: device-side strings read from the device's
        /// parameter element, plus a copy of the matching global ParameterXML. Being a struct,
        /// copying it into another list copies its strings and its references to the command
        /// objects, not the command objects themselves.
        /// </summary>
        private struct DeviceParamXML
        {
            public string id;
            public string name;
            public string deviceDatatype;
            public string deviceAccess;
            public string defaultValue;
            public string initByPc;
            public string persistedByPc;
            public string requiresConfigMode;
            public string targetGnpAddress;
            /// <summary>
            /// Null when the parameter has no hidCommand. GetHidCommandElement and
            /// GetGnpCommandElements both reject a mix, so at most one of this field and
            /// gnpCommandsXML is non-null.
            /// </summary>
            public Config.HidCommandXML hidCommandXML;
            public List<Config.GnpCommandXML> gnpCommandsXML;
            /// <summary>
            /// Serves two purposes: it supplies the datatype used to type the default value, and
            /// its name is the key for finding the converted ParameterAttributes.
            /// </summary>
            public Config.ParameterXML parameterXML;
        }

        /// <summary>
        /// Raw text of a device or a child device. For child devices, vendorId and productSubId
        /// start as "" and hidden and overrideName are not set.
        /// </summary>
        private struct DeviceXML
        {
            public string vendorId;
            public string productId;
            public string productSubId;
            public string productTypeId;
            public string deviceVersion;
            public string productName;
            public string overrideName;
            public string hidden;
            /// <summary>
            /// Address strings taken from ignoreChildAddresses/address elements, either decimal or
            /// 0x-prefixed hex. Null when there are none.
            /// </summary>
            public List<string> ignoreChildAddressesXML;
            /// <summary>
            /// Ordered by the global parameter list rather than by the order inside the device
            /// element, because of how the join in GetDevicesXML is written.
            /// </summary>
            public List<Config.DeviceParamXML> deviceParametersXML;
        }
        /// <summary>
        /// Only read here, as the file label appended to DeviceParametersFileException messages.
        /// </summary>
        private string m_xmlConfigFile;
        private System.Version fileVersion;
        /// <summary>
        /// Intermediate string records. The constructor fills them before the typed arrays below,
        /// which are built from them.
        /// </summary>
        private List<Config.ParameterXML> parametersXML;
        private List<Config.DeviceXML> devicesXML;
        private List<Config.DeviceXML> headsetsXML;
        /// <summary>
        /// Typed results. After conversion, the Adjust methods update the parameterAttributes on
        /// each device parameter with device-level flags.
        /// </summary>
        public ParameterAttributes[] parametersAttributes;
        public DeviceAttributes[] devicesAttributes;
        public DeviceAttributes[] headsetsAttributes;
        public Version FileVersion
        {
            get
            {
                return this.fileVersion;
            }
        }
        /// <summary>
        /// The order of steps matters. GetDevicesXML and GetHeadsetsXML join against parametersXML,
        /// ConvertXMLdeviceParameters looks up parametersAttributes by name, and each Adjust call
        /// needs its converted array to exist.
        /// </summary>
        public Config(XDocument deviceParametersDoc)
        {
            // Only formatVersion "1" is accepted; any other value throws before anything else is
            // read. A missing root element or formatVersion attribute ends in a
            // NullReferenceException from these chained calls instead.
            if (deviceParametersDoc.Element("deviceParameters").Attribute("formatVersion").Value != "1")
            {
                throw new DeviceParametersFileException("Bad deviceParameters name in :" + this.m_xmlConfigFile);
            }
            this.fileVersion = this.GetFileVersion(deviceParametersDoc);
            // Global parameters are read first because the device and child-device readers join
            // against this list.
            this.parametersXML = this.GetParametersXML(deviceParametersDoc);
            this.devicesXML = this.GetDevicesXML(deviceParametersDoc);
            this.headsetsXML = this.GetHeadsetsXML(deviceParametersDoc);
            // Must run before ConvertXMLdevices and ConvertXMLheadsets, which look up these
            // converted entries by name.
            this.parametersAttributes = this.ConvertXMLparameters();
            this.devicesAttributes = this.ConvertXMLdevices();
            this.AdjustDevicesParameterAttributes(this.devicesAttributes);
            // Child devices are converted and adjusted only after devices, so any write they make
            // lands after the device pass.
            this.headsetsAttributes = this.ConvertXMLheadsets();
            this.AdjustHeadsetsParameterAttributes(this.headsetsAttributes);
        }
        /// <summary>
        /// Case-insensitive match on "true"; any other text, including "1", "yes" and "", gives
        /// false. Every value passed here comes through GetAttributeValue or GetElementValue with a
        /// non-null default.
        /// </summary>
        private bool GetBoolValue(string boolStringValue)
        {
            return boolStringValue.Equals("true", StringComparison.InvariantCultureIgnoreCase); 
        }
        /// <summary>
        /// Decimal only. "12" gives 12, while "0x0C" or "" fail and are rethrown as
        /// AddressTypeValueException carrying the offending text. Used for parameter ids and
        /// targetGnpAddress, whose default when the element is missing is "0".
        /// </summary>
        private int GetIntValue(string intStringValue)
        {
            try
            {
                return int.Parse(intStringValue);
            }
            catch (Exception ex)
            {
                throw new AddressTypeValueException(intStringValue, "Bad integer string value: '" + intStringValue + "' in deviceConfiguration.xml", ex);
            }
        }
        /// <summary>
        /// Parses hex with or without a 0x prefix. It lower-cases the text and turns every 'x' into
        /// '0', because AllowHexSpecifier does not accept the prefix. Example: "0x0B0E" becomes
        /// "000b0e" and yields 2830, and "1F" yields 31. Values above 0xFFFF and non-hex text are
        /// rethrown as AddressTypeValueException.
        /// </summary>
        private ushort HexStringToUshort(string hexStr)
        {
            try
            {
                return ushort.Parse(hexStr.ToLower().Replace('x', '0'), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch (Exception ex)
            {
                throw new AddressTypeValueException(hexStr, "Bad hex string value: '" + hexStr + "' in deviceConfiguration.xml", ex);
            }
        }
        /// <summary>
        /// Same conversion as HexStringToUshort, but into a single byte. "0xFF" gives 255, while
        /// "0x100" (256) overflows and is rethrown as AddressTypeValueException.
        /// </summary>
        private byte HexStringToByte(string hexStr)
        {
            try
            {
                return byte.Parse(hexStr.ToLower().Replace('x', '0'), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch (Exception ex)
            {
                throw new AddressTypeValueException(hexStr, "Bad hex string value: '" + hexStr + "' in deviceConfiguration.xml", ex);
            }
        }
        /// <summary>
        /// Parses a dot-separated list of hex bytes, each with or without 0x. Example:
        /// "0x01.0x02.ff" gives {1, 2, 255}. Empty text gives null rather than an empty array,
        /// which is how a missing basePacket element ends up as null. An empty piece, as in
        /// "01..02", fails in HexStringToByte and is wrapped again here.
        /// </summary>
        private byte[] HexStringToByteArray(string hexStr)
        {
            if(hexStr != "")
            {
                try
                {
                    List<byte> ByteList = new List<byte>();
                    char[] delimiterChars = { '.' };
                    string[] words = hexStr.Split(delimiterChars);
                    for (int iWord = 0; iWord < words.Count(); iWord++)
                    {
                        ByteList.Add(HexStringToByte(words[iWord]));
                    }
                    return ByteList.ToArray();
                }
                catch (Exception ex)
                {
                    throw new AddressTypeValueException(hexStr, "Bad byte array value: '" + hexStr + "' in deviceConfiguration.xml", ex);
                }
            }
            return null;
        }
        /// <summary>
        /// Unlike HexStringToByte, which always reads hex, this accepts decimal or 0x-prefixed hex.
        /// "26" and "0x1A" both give 26, while "1A" fails. Used for ignoreChildAddresses entries.
        /// </summary>
        private byte StringToByte(string Str)
        {
            try
            {
                if(Str.ToLower().StartsWith("0x"))
                {
                    return byte.Parse(Str.ToLower().Replace('x', '0'), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    return byte.Parse(Str);
                }
            }
            catch (Exception ex)
            {
                throw new AddressTypeValueException(Str, "Bad byte value: '" + Str + "' in deviceConfiguration.xml", ex);
            }
        }
        /// <summary>
        /// Builds the typed default for a device parameter. The conversion is chosen from the
        /// PC-side parameter data type, not the device data type. Null or empty text, Void, and any
        /// type not listed below all give null.
        /// </summary>
        private object GetDefaultValue(DataType dataType, string defaultStringValue)
        {
            object defaultValue = null;
            try
            {
                if (!string.IsNullOrEmpty(defaultStringValue))
                {
                    switch (dataType)
                    {
                        // bool.Parse accepts "true" or "false" in any case, so the missing-element
                        // default "false" gives false.
                        case DataType.Boolean:
                            defaultValue = bool.Parse(defaultStringValue);
                            break;

                        case DataType.Integer:
                            // "false" is the text GetDevicesXML and GetHeadsetsXML use when no
                            // defaultValue element exists, so it maps to 0 instead of failing
                            // int.Parse. Otherwise a 0x prefix selects hex, so "0x10" gives 16 and
                            // "10" gives 10.
                            if ((string)defaultStringValue != "false")
                            {
                                if (defaultStringValue.ToLower().StartsWith("0x"))
                                {
                                    defaultValue = int.Parse(defaultStringValue.ToLower().Replace('x', '0'), System.Globalization.NumberStyles.AllowHexSpecifier);
                                }
                                else
                                {
                                    defaultValue = int.Parse(defaultStringValue);
                                }
                            }
                            else
                            {
                                defaultValue = 0;
                            }
                            break;

                        // Strings are kept verbatim, so a missing defaultValue element yields the
                        // text "false" here.
                        case DataType.String:
                            defaultValue = defaultStringValue;
                            break;

                        // A missing defaultValue ("false") becomes the one-byte array {0}. Other
                        // text goes through HexStringToByteArray; "" cannot reach it because of
                        // the IsNullOrEmpty check above.
                        case DataType.Binary:
                            if ((string)defaultStringValue != "false")
                            {
                                defaultValue = this.HexStringToByteArray(defaultStringValue);
                            }
                            else
                            {
                                defaultValue = this.HexStringToByteArray("0x00");
                            }
                            break;
                    }
                }
                return defaultValue;
            }
            catch (Exception ex)
            {
                // Every parse failure is wrapped once more with the raw default text, including an
                // AddressTypeValueException already raised by HexStringToByteArray.
                throw new AddressTypeValueException(defaultStringValue, "Bad default value: '" + defaultStringValue + "' in deviceConfiguration.xml", ex);
            }
        }
        /// <summary>
        /// Exact, case-sensitive match. Unknown or empty text falls back to NoAccess, the same
        /// result as an explicit "NoAccess".
        /// </summary>
        private AccessMode GetAccessModeValue(string dataAccessModeValue)
        {
            switch (dataAccessModeValue)
            {
                case "NoAccess":
                    return AccessMode.NoAccess;

                case "ReadOnly":
                    return AccessMode.ReadOnly;

                case "WriteOnly":
                    return AccessMode.WriteOnly;

                case "ReadWrite":
                    return AccessMode.ReadWrite;
            }
            return AccessMode.NoAccess;
        }
        /// <summary>
        /// Maps the PC-side datatype names. Anything unrecognised, including different casing,
        /// becomes Void, which GetDefaultValue treats as having no default.
        /// </summary>
        private DataType GetDataTypeValue(string dataTypeStringValue)
        {
            switch (dataTypeStringValue)
            {
                case "void":
                    return DataType.Void;

                case "bool":
                    return DataType.Boolean;

                case "int":
                    return DataType.Integer;

                case "binary":
                    return DataType.Binary;

                case "string":
                    return DataType.String;
            }
            return DataType.Void;
        }
        /// <summary>
        /// Maps device-side type names, with unknown names becoming Void. When the deviceDatatype
        /// element is missing, GetDevicesXML and GetHeadsetsXML supply "bool", which gives Boolean.
        /// </summary>
        private DeviceDataType GetDeviceDataTypeValue(string deviceDataTypeStringValue)
        {
            switch (deviceDataTypeStringValue)
            {
                case"void":
                    return DeviceDataType.Void;

                case"bool":
                    return DeviceDataType.Boolean;

                case"byte":
                    return DeviceDataType.Byte;

                case"int16":
                    return DeviceDataType.Int16;

                case "int32":
                    return DeviceDataType.Int32;

                case "binary":
                    return DeviceDataType.Binary;

                case"byteArray":
                    return DeviceDataType.ByteArray;

                case"string":
                    return DeviceDataType.String;

                case "asciiStringZeroTerminated":
                    return DeviceDataType.AsciiStringZeroTerminated;

                case "utf8StringZeroTerminated":
                    return DeviceDataType.Utf8StringZeroTerminated;
            }
            return DeviceDataType.Void;
        }
        /// <summary>
        /// Unknown text gives UsageType.None, and so does the empty default from
        /// GetHidCommandElement.
        /// </summary>
        private UsageType GetUsageTypeValue(string usageTypeValue)
        {
            switch (usageTypeValue)
            {
                case "button":
                    return UsageType.Button;

                case "value":
                    return UsageType.Value;

                case "valueArr":
                    return UsageType.ValueArr;
            }
            return UsageType.None;
        }
        /// <summary>
        /// Same pattern for reportType: empty or unknown text gives ReportType.None.
        /// </summary>
        private ReportType GetReportTypeValue(string reportTypeValue)
        {
            switch (reportTypeValue)
            {
                case "input":
                    return ReportType.Input;

                case "output":
                    return ReportType.Output;

                case "feature":
                    return ReportType.Feature;
            }
            return ReportType.None;
        }
        /// <summary>
        /// Unlike the other mappers, the fallback here is a real value. An empty or misspelled
        /// attribute is treated as Event, the same as "event".
        /// </summary>
        private CmdAttribute GetCmdAttributeValue(string cmdAttributeValue)
        {
            switch (cmdAttributeValue)
            {
                case "event":
                    return CmdAttribute.Event;

                case "read":
                    return CmdAttribute.Read;

                case "write":
                    return CmdAttribute.Write;

                case "reply":
                    return CmdAttribute.Reply;
            }
            return CmdAttribute.Event;
        }
        /// <summary>
        /// Checks that ids and names are each unique, then converts every global parameter. The
        /// device-dependent fields start as false or 0; the Adjust methods fill them in later from
        /// the device parameters that link to them.
        /// </summary>
        private ParameterAttributes[] ConvertXMLparameters()
        {
            // Each check counts the entries that share entry i's value. The entry always counts
            // itself, so any count other than 1 means a duplicate. Example: ids "1", "2", "1" give
            // a count of 2 at i = 0 and throw. The comparison is on the raw strings, before
            // GetIntValue runs.
            for (int i = 0; i < parametersXML.Count(); i++)
            {
                IEnumerable<ParameterXML> idTest = from par in parametersXML where par.id == parametersXML[i].id select parametersXML[i];
                if (idTest.Count() != 1)
                {
                    throw new DeviceParametersFileException(string.Format("Duplicated id {0} in :" + this.m_xmlConfigFile, parametersXML[i].id));
                }
            }
            for (int i = 0; i < parametersXML.Count(); i++)
            {
                IEnumerable<ParameterXML> nameTest = from par in parametersXML where par.name == parametersXML[i].name select parametersXML[i];
                if (nameTest.Count() != 1)
                {
                    throw new DeviceParametersFileException(string.Format("Duplicated name {0} in :" + this.m_xmlConfigFile, parametersXML[i].name));
                }
            }
            // The query is deferred: GetIntValue and the mappers run only at ToArray below, so a
            // bad id throws from there.
            IEnumerable<ParameterAttributes> parameterList = from parameter in parametersXML
                                          select new ParameterAttributes { id = GetIntValue(parameter.id),
                                                                    name = parameter.name,
                                                                    uiName = parameter.uiLabel,
                                                                    description = parameter.description,
                                                                    dataType = GetDataTypeValue(parameter.datatype),
                                                                    access = GetAccessModeValue(parameter.access),
                                                                    requiresConnectedHeadset = GetBoolValue(parameter.reqConHeadset),
                                                                    isSetting = GetBoolValue(parameter.setting),
                                                                    isEvent = GetBoolValue(parameter.eventAtt),
                                                                    ishidden = GetBoolValue(parameter.hidden),
                                                                    isAbsolute = false,
                                                                    isInitializedByPc = false,
                                                                    isPersistedByPc = false,
                                                                    requiresConfigMode = false,
                                                                    targetGnpAddress = 0
                };
            return parameterList.ToArray();
        }
        /// <summary>
        /// Null in, null out, so a parameter without a hidCommand gets a null hidCommand. page and
        /// usage default to "0x00" in GetHidCommandElement, which gives 0.
        /// </summary>
        private HidCommand ConvertXMLhidCommand(HidCommandXML hidCommandXML)
        {
            if (hidCommandXML != null)
            {
                return new HidCommand { usageType = GetUsageTypeValue(hidCommandXML.usageType),
                                        reportType = GetReportTypeValue(hidCommandXML.reportType),
                                        absolute = GetBoolValue(hidCommandXML.absolute),
                                        page = HexStringToUshort(hidCommandXML.page),
                                        usage = HexStringToUshort(hidCommandXML.usage)
                };
            }
            return null;
        }
        /// <summary>
        /// A parameter with no hidCommand, whether it uses only GNP commands or none at all, counts
        /// as absolute. With a hidCommand, its absolute attribute decides, defaulting to false. The
        /// result reaches ParameterAttributes.isAbsolute through the Adjust methods.
        /// </summary>
        private bool ConvertXMLhidCommandDeviceAbsolute(HidCommandXML hidCommandXML)
        {
            if (hidCommandXML != null)
            {
                return GetBoolValue(hidCommandXML.absolute);
            }
            return true;
        }
        /// <summary>
        /// Converts every gnpCommand of one parameter in document order. Missing numeric attributes
        /// were defaulted to "0x00" and type to "void", so they convert to 0 and
        /// DeviceDataType.Void. An absent basePacket gives null.
        /// </summary>
        private GnpCommand[] ConvertXMLgnpCommands(List<GnpCommandXML> gnpCommandsXML)
        {
            if (gnpCommandsXML != null)
            {
                IEnumerable<GnpCommand> commands = from gnpCommand in gnpCommandsXML
                            select new GnpCommand { cmdAttribute = GetCmdAttributeValue(gnpCommand.attribute),
                                                    deviceDataType = GetDeviceDataTypeValue(gnpCommand.type),
                                                    mainCmd = (byte)HexStringToByte(gnpCommand.mainCmd),
                                                    subCmd = HexStringToByte(gnpCommand.subCmd),
                                                    lengthsField = HexStringToByte(gnpCommand.lengthField),
                                                    dataStart = HexStringToByte(gnpCommand.dataStart),
                                                    dataLength = HexStringToByte(gnpCommand.dataLength),
                                                    fileName = gnpCommand.fileName,
                                                    toPC = GetBoolValue(gnpCommand.toPC),
                                                    basePacket = this.HexStringToByteArray(gnpCommand.basePacket)        
                            };
                return commands.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Each address goes through StringToByte, so entries may be decimal or 0x hex. A null list
        /// stays null.
        /// </summary>
        private byte[] ConvertXMLIgnoreChildAddresses(List<string> ignoreChildAddressesXML)
        {
            if (ignoreChildAddressesXML != null)
            {
                IEnumerable<byte> ignoreChildAddresses = from ignoreChildAddress in ignoreChildAddressesXML
                                                         select StringToByte(ignoreChildAddress); 
                return ignoreChildAddresses.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Converts one device's parameter list. Names must be unique inside the device; the check
        /// throws when one name appears more than once in the list it was given.
        /// </summary>
        private DeviceParameter[] ConvertXMLdeviceParameters(List<DeviceParamXML> deviceParametersXML)
        {
            for (int i = 0; i < deviceParametersXML.Count(); i++)
            {
                IEnumerable<DeviceParamXML> nameTest = from par in deviceParametersXML where par.name == deviceParametersXML[i].name select deviceParametersXML[i];
                if (nameTest.Count() != 1)
                {
                    throw new DeviceParametersFileException(string.Format("Duplicated name {0} in :" + this.m_xmlConfigFile, deviceParametersXML[i].name));
                }
            }
            IEnumerable<DeviceParameter> deviceParameterList = from deviceParameter in deviceParametersXML
                                                               select new DeviceParameter
                                                               {
                                                                   id = GetIntValue(deviceParameter.id),
                                                                   name = deviceParameter.name,
                                                                   deviceAbsolute = ConvertXMLhidCommandDeviceAbsolute(deviceParameter.hidCommandXML),
                                                                   deviceAccess = GetAccessModeValue(deviceParameter.deviceAccess),
                                                                   deviceDatatype = GetDeviceDataTypeValue(deviceParameter.deviceDatatype),
                                                                   defaultValue = GetDefaultValue(GetDataTypeValue(deviceParameter.parameterXML.datatype), deviceParameter.defaultValue),
                                                                   initByPc = GetBoolValue(deviceParameter.initByPc),
                                                                   persistedByPc = GetBoolValue(deviceParameter.persistedByPc),
                                                                   requiresConfigMode = GetBoolValue(deviceParameter.requiresConfigMode),
                                                                   targetGnpAddress = GetIntValue(deviceParameter.targetGnpAddress),
                                                                   hidCommand = ConvertXMLhidCommand(deviceParameter.hidCommandXML),
                                                                   gnpCommands = ConvertXMLgnpCommands(deviceParameter.gnpCommandsXML),
                                                                   parameterAttributes = (from par in parametersAttributes where par.name == deviceParameter.parameterXML.name select par).First()
            };
            return deviceParameterList.ToArray();
        }
        /// <summary>
        /// Each device must be unique on the combination of vendorId, productId, productSubId,
        /// productTypeId and deviceVersion, compared as strings; the error message shows only
        /// productId. A deviceAs entry that overrides none of these five inherits them all from its
        /// base and therefore fails this check.
        /// </summary>
        private DeviceAttributes[] ConvertXMLdevices()
        {
            for (int i = 0; i < devicesXML.Count(); i++)
            {
                IEnumerable<DeviceXML> deviceTest = from par in devicesXML
                                                    where par.vendorId == devicesXML[i].vendorId &&
                                                          par.productId == devicesXML[i].productId &&
                                                          par.productSubId == devicesXML[i].productSubId &&
                                                          par.productTypeId == devicesXML[i].productTypeId &&
                                                          par.deviceVersion == devicesXML[i].deviceVersion
                                                          select devicesXML[i];
                if (deviceTest.Count() != 1)
                {
                    throw new DeviceParametersFileException(string.Format("Duplicated device definition {0} in :" + this.m_xmlConfigFile, devicesXML[i].productId));
                }
            }
            IEnumerable<DeviceAttributes> devices = from device in devicesXML
                                                    select new DeviceAttributes
                                                    {
                                                        // Only vendorId is parsed, as hex. The other
                                                        // identifiers and the version stay as the XML text.
                                                        vendorId = HexStringToUshort(device.vendorId),
                                                        productId = device.productId,
                                                        productSubId = device.productSubId,
                                                        productTypeId = device.productTypeId,
                                                        firmwareVersion = device.deviceVersion,
                                                        productName = device.productName,
                                                        overrideName = this.GetBoolValue(device.overrideName),
                                                        hidden = this.GetBoolValue(device.hidden),
                                                        ignoreChildAddresses = ConvertXMLIgnoreChildAddresses(device.ignoreChildAddressesXML),
                                                        deviceParameters = ConvertXMLdeviceParameters(device.deviceParametersXML)
                                                    };
            return devices.ToArray();
        }
        /// <summary>
        /// Same uniqueness check and conversion for child devices. For base child devices, vendorId
        /// and productSubId are both "", so in practice the other three fields decide uniqueness.
        /// The error message shows productTypeId. hidden and overrideName are not assigned and keep
        /// the defaults DeviceAttributes gives them.
        /// </summary>
        private DeviceAttributes[] ConvertXMLheadsets()
        {
            for (int i = 0; i < headsetsXML.Count(); i++)
            {
                IEnumerable<DeviceXML> headsetTest = from par in headsetsXML
                                                    where par.vendorId == headsetsXML[i].vendorId &&
                                                          par.productId == headsetsXML[i].productId &&
                                                          par.productSubId == headsetsXML[i].productSubId &&
                                                          par.productTypeId == headsetsXML[i].productTypeId &&
                                                          par.deviceVersion == headsetsXML[i].deviceVersion
                                                          select headsetsXML[i];
                if (headsetTest.Count() != 1)
                {
                    throw new DeviceParametersFileException(string.Format("Duplicated child device definition: {0} in :" + this.m_xmlConfigFile, headsetsXML[i].productTypeId));
                }
            }
            IEnumerable<DeviceAttributes> headsets = from headset in headsetsXML
                                                     select new DeviceAttributes
                                                    {
                                                        // A fixed value, independent of any vendorId text in
                                                        // the XML. It plays no part in the uniqueness check
                                                        // above, which compares the raw strings.
                                                        vendorId = 0x0B0E,
                                                        productId = headset.productId,
                                                        productSubId = headset.productSubId,
                                                        productTypeId = headset.productTypeId,
                                                        firmwareVersion = headset.deviceVersion,
                                                        productName = headset.productName,
                                                        ignoreChildAddresses = ConvertXMLIgnoreChildAddresses(headset.ignoreChildAddressesXML),
                                                        deviceParameters = ConvertXMLdeviceParameters(headset.deviceParametersXML)
                                                    };
            return headsets.ToArray();
        }
        /// <summary>
        /// Copies each device parameter's device-level settings onto its parameterAttributes.
        /// Whether this also changes the entries in parametersAttributes depends on whether
        /// ParameterAttributes is a class or a struct. If it is a class, every device linking the
        /// same parameter writes to one object, and the last one processed wins.
        /// </summary>
        private void AdjustDevicesParameterAttributes(DeviceAttributes[] devicesAttributes)
        {
            // Arrays built by ConvertXMLdeviceParameters are never null here, because every device
            // record gets a parameter list, so the inner loop needs no null check.
            for (int iDevice = 0; iDevice < devicesAttributes.Count(); iDevice++)
            {
                for (int iParam = 0; iParam < devicesAttributes[iDevice].deviceParameters.Count(); iParam++)
                {
                    devicesAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isAbsolute = devicesAttributes[iDevice].deviceParameters[iParam].deviceAbsolute;
                    devicesAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isInitializedByPc = devicesAttributes[iDevice].deviceParameters[iParam].initByPc;
                    devicesAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isPersistedByPc = devicesAttributes[iDevice].deviceParameters[iParam].persistedByPc;
                    devicesAttributes[iDevice].deviceParameters[iParam].parameterAttributes.requiresConfigMode = devicesAttributes[iDevice].deviceParameters[iParam].requiresConfigMode;
                    devicesAttributes[iDevice].deviceParameters[iParam].parameterAttributes.targetGnpAddress = devicesAttributes[iDevice].deviceParameters[iParam].targetGnpAddress;
                }
            }
        }
        /// <summary>
        /// Same copy for child devices. The constructor runs this after the device pass, so for
        /// shared objects the child-device values are the ones that remain.
        /// </summary>
        private void AdjustHeadsetsParameterAttributes(DeviceAttributes[] headsetsAttributes)
        {
                for (int iDevice = 0; iDevice < headsetsAttributes.Count(); iDevice++)
                {
                    for (int iParam = 0; iParam < headsetsAttributes[iDevice].deviceParameters.Count(); iParam++)
                    {
                        headsetsAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isAbsolute = headsetsAttributes[iDevice].deviceParameters[iParam].deviceAbsolute;
                        headsetsAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isInitializedByPc = headsetsAttributes[iDevice].deviceParameters[iParam].initByPc;
                        headsetsAttributes[iDevice].deviceParameters[iParam].parameterAttributes.isPersistedByPc = headsetsAttributes[iDevice].deviceParameters[iParam].persistedByPc;
                        headsetsAttributes[iDevice].deviceParameters[iParam].parameterAttributes.requiresConfigMode = headsetsAttributes[iDevice].deviceParameters[iParam].requiresConfigMode;
                        headsetsAttributes[iDevice].deviceParameters[iParam].parameterAttributes.targetGnpAddress = headsetsAttributes[iDevice].deviceParameters[iParam].targetGnpAddress;
                    }
                }
        }
        /// <summary>
        /// Returns defaultValue only when the attribute is absent. A present but empty attribute
        /// returns "" and does not fall back.
        /// </summary>
        private string GetAttributeValue(XElement element, string attName, string defaultValue)
        {
            if (element.Attribute(attName) == null)
            {
                return defaultValue;
            }
            else
            {
                return element.Attribute(attName).Value;
            }
        }
        /// <summary>
        /// Same rule for child elements: an absent element gives defaultValue and an empty one
        /// gives "". For an element with children, Value is the concatenated text of all its
        /// descendants.
        /// </summary>
        private string GetElementValue(XElement element, string eleName, string defaultValue)
        {
            if (element.Element(eleName) == null)
            {
                return defaultValue;
            }
            else
            {
                return element.Element(eleName).Value;
            }
        }
        /// <summary>
        /// Reads the root's fileVersion attribute, and throws if it is absent or empty.
        /// System.Version needs at least major.minor, so "2.3" parses, while "2" or "abc" throw
        /// from the Version constructor rather than as DeviceParametersFileException.
        /// </summary>
        private Version GetFileVersion(XDocument deviceParametersDoc)
        {
            string fileVersionStr = GetAttributeValue(deviceParametersDoc.Element("deviceParameters"), "fileVersion", ""); 
            if (fileVersionStr == "")
            {
                throw new DeviceParametersFileException("Missing fileVersion attribute in :" + this.m_xmlConfigFile);
            }
            return new Version(fileVersionStr);
        }
        /// <summary>
        /// Allows at most one hidCommand, and not together with any gnpCommand. Missing attributes
        /// get defaults: empty usage and report types, absolute "false", and page and usage "0x00".
        /// Returns null when there is no hidCommand.
        /// </summary>
        private HidCommandXML GetHidCommandElement(XElement parameterElement)
        {
            if (parameterElement.Elements("hidCommand").Count() > 1)
            {
                throw new DeviceParametersFileException("Multible hidCommand element definition in :" + this.m_xmlConfigFile);
            }
            if (parameterElement.Elements("hidCommand").Count() == 1)
            {
                // The same mix is rejected again in GetGnpCommandElements, so whichever of the two
                // runs first reports it.
                if (parameterElement.Elements("gnpCommand").Count() > 0)
                {
                    throw new DeviceParametersFileException("Multible Command elements definition in :" + this.m_xmlConfigFile);
                }
                XElement hidCommand = parameterElement.Element("hidCommand");
                HidCommandXML hidCommandXML = new HidCommandXML
                {
                    usageType = GetAttributeValue(hidCommand, "usageType", ""),
                    reportType = GetAttributeValue(hidCommand, "reportType", ""),
                    absolute = GetAttributeValue(hidCommand, "absolute", "false"),
                    page = GetAttributeValue(hidCommand, "page", "0x00"),
                    usage = GetAttributeValue(hidCommand, "usage", "0x00")
                };
                return hidCommandXML;
            }
            return null;
        }
        /// <summary>
        /// There are three outcomes. An ignoreChildAddresses element with address children gives
        /// their texts. An element that is present but has no address children gives null, even if
        /// an inherited list was passed. An absent element gives the inherited list, which is null
        /// for entries without deviceAs or childDeviceAs. So an empty element in a derived device
        /// clears its base's list.
        /// </summary>
        private List<string> GetIgnoreChildAddressXMLElements(XElement ignoreChildAddressElement, List<string> defaultIgnoreChildAddressElement)
        {
            if(ignoreChildAddressElement != null)
            {
                if(ignoreChildAddressElement.Elements("address").Count() > 0)
                {
                    IEnumerable<XElement> addressElements  = ignoreChildAddressElement.Elements("address");
                    IEnumerable<string>addressList = from addressXML in addressElements
                                                     select addressXML.Value;
                    return addressList.ToList();
                }
            }
            else if (defaultIgnoreChildAddressElement != null)
            {
                return defaultIgnoreChildAddressElement;
            }
            return null;
        }
        /// <summary>
        /// Reads all gnpCommand elements of one parameter in document order and rejects any mix
        /// with hidCommand. Absent attributes default to "0x00", "void", "false" or "". basePacket
        /// is read from a child element, not an attribute. Returns null when there are none.
        /// </summary>
        private List<GnpCommandXML> GetGnpCommandElements(XElement parameterElement)
        {
            if (parameterElement.Elements("gnpCommand").Count() > 0)
            {
                if (parameterElement.Elements("hidCommand").Count() > 0)
                {
                    throw new DeviceParametersFileException("Multible Command elements definition in :" + this.m_xmlConfigFile);
                }
                IEnumerable<XElement> gnpCommand = parameterElement.Elements("gnpCommand");
                IEnumerable<GnpCommandXML> gnpCommandsXML = from xGnpCmd in gnpCommand
                                                                select new GnpCommandXML
                                                                { 
                                                                    attribute = GetAttributeValue(xGnpCmd, "attribute", ""),
                                                                    mainCmd = GetAttributeValue(xGnpCmd, "mainCmd", "0x00"),
                                                                    subCmd = GetAttributeValue(xGnpCmd, "subCmd", "0x00"),
                                                                    type = GetAttributeValue(xGnpCmd, "type", "void"),
                                                                    lengthField = GetAttributeValue(xGnpCmd, "lengthField", "0x00"),
                                                                    dataStart = GetAttributeValue(xGnpCmd, "dataStart", "0x00"),
                                                                    dataLength = GetAttributeValue(xGnpCmd, "dataLength", "0x00"),
                                                                    fileName = GetAttributeValue(xGnpCmd, "fileName", ""),
                                                                    toPC = GetAttributeValue(xGnpCmd, "toPC", "false"),
                                                                    basePacket = GetElementValue(xGnpCmd, "basePacket", "")
                                                                }; 
                // ToList runs the query once, so the returned records are fixed and later reads do
                // not parse the XML again.
                return gnpCommandsXML.ToList();
            }
            return null;
        }
        /// <summary>
        /// Reads the global parameters/parameter elements. At least one must exist, and each needs
        /// name and id attributes plus datatype and access elements. A single missing item anywhere
        /// fails the whole file. Optional flags default to "false" and texts to "".
        /// </summary>
        private List<ParameterXML> GetParametersXML(XDocument deviceParametersDoc)
        {
            XElement[] parameters = deviceParametersDoc.Element("deviceParameters").Elements("parameters").Elements("parameter").ToArray();
            // An absent parameters element gives an empty sequence rather than null, so it is
            // caught by this count.
            if (parameters.Count() == 0)
            {
                throw new DeviceParametersFileException("Missing parameters element or parameter elements in :" + this.m_xmlConfigFile);
            }
            IEnumerable<XElement> missingParameterName = from testPar in parameters where testPar.Attribute("name") == null select testPar;
            if (missingParameterName.Count() > 0)
            {
                throw new DeviceParametersFileException("Missing parameter name attribute in :" + this.m_xmlConfigFile);
            }
            IEnumerable<XElement> missingParameterId = from testPar in parameters where testPar.Attribute("id") == null select testPar;
            if (missingParameterId.Count() > 0)
            {
                throw new DeviceParametersFileException("Missing parameter id attribute in :" + this.m_xmlConfigFile);
            }
            IEnumerable<XElement> missingParameterDataType = from testPar in parameters where testPar.Element("datatype") == null select testPar;
            if (missingParameterDataType.Count() > 0)
            {
                throw new DeviceParametersFileException("Missing parameter dataType element in :" + this.m_xmlConfigFile);
            }
            IEnumerable<XElement> missingParameterAccess = from testPar in parameters where testPar.Element("access") == null select testPar;
            if (missingParameterAccess.Count() > 0)
            {
                throw new DeviceParametersFileException("Missing parameter access element in :" + this.m_xmlConfigFile);
            }

            IEnumerable<ParameterXML> parametersXML = from xPar in parameters
                                                      select new ParameterXML
                                                      {
                                                          id = GetAttributeValue(xPar, "id", ""),
                                                          name = GetAttributeValue(xPar, "name", ""),
                                                          eventAtt = GetAttributeValue(xPar, "event", "false"),
                                                          setting = GetAttributeValue(xPar, "setting", "false"),
                                                          hidden = GetAttributeValue(xPar, "hidden", "false"),
                                                          reqConHeadset = GetAttributeValue(xPar, "requiresConnectedHeadset", "false"),
                                                          uiLabel = GetElementValue(xPar, "uiLabel", ""),
                                                          description = GetElementValue(xPar, "description", ""),
                                                          datatype = GetElementValue(xPar, "datatype", ""),
                                                          access = GetElementValue(xPar, "access", "")
                                                      };
            return parametersXML.ToList();
        }
        /// <summary>
        /// Reads each devices/device element in document order; parametersXML must already be set.
        /// Each named parameter is joined with its global definition, and device-side values
        /// default to "bool", "NoAccess", "false" or "0". A device with deviceAs is built from an
        /// earlier device, with its own parameters merged over the inherited ones.
        /// </summary>
        private List<DeviceXML> GetDevicesXML(XDocument deviceParametersDoc)
        {
            XElement[] devices = deviceParametersDoc.Element("deviceParameters").Elements("devices").Elements("device").ToArray();
            if(devices != null)
            {
                List<DeviceXML> deviceListXML = new List<DeviceXML>();
                foreach (XElement device in devices)
                {
                    var xDeviceParameters = device.Elements("parameters").Elements("parameter").ToArray();
                    IEnumerable<XElement> missingParameterName = from testPar in xDeviceParameters where testPar.Attribute("name") == null select testPar;
                    if (missingParameterName.Count() > 0)
                    {
                        throw new DeviceParametersFileException("Missing device parameter name attribute in :" + this.m_xmlConfigFile);
                    }
                    // Every parameter name in a device must match a global parameter, compared
                    // case-sensitively. For child devices, an unknown name is not reported; here
                    // it is an error.
                    for (int i = 0; i < xDeviceParameters.Count(); i++)
                    {
                        IEnumerable<ParameterXML> test = from par in parametersXML where par.name == xDeviceParameters[i].Attribute("name").Value select par;
                        if (test.Count() == 0)
                        {
                            throw new DeviceParametersFileException(string.Format("Undefined parameter {0} in :" + this.m_xmlConfigFile, xDeviceParameters[i].Attribute("name").Value));
                        }
                    }
                    // The outer loop runs over parametersXML, so the result follows the global
                    // parameter order, not the order in the device. The query is deferred:
                    // GetHidCommandElement and GetGnpCommandElements run, and may throw, only when
                    // it is enumerated by ToList or by the merge loop below.
                    IEnumerable<DeviceParamXML> deviceParamsXML = (from par in parametersXML 
                                                                   from xDev in xDeviceParameters 
                                                                   where par.name == xDev.Attribute("name").Value 
                                                                   select new { par, xDev })
                                                                   .Select(e => new DeviceParamXML
                                                                   {
                                                                       id = e.par.id,
                                                                       name = e.par.name,
                                                                       deviceDatatype = GetElementValue(e.xDev, "deviceDatatype", "bool"),
                                                                       deviceAccess = GetElementValue(e.xDev, "deviceAccess", "NoAccess"),
                                                                       defaultValue = GetElementValue(e.xDev, "defaultValue", "false"),
                                                                       initByPc = GetElementValue(e.xDev, "initializedByPc","false"),
                                                                       persistedByPc = GetElementValue(e.xDev, "persistedByPc","false"),
                                                                       requiresConfigMode = GetElementValue(e.xDev, "requiresConfigMode", "false"),
                                                                       targetGnpAddress = GetElementValue(e.xDev, "targetGnpAddress", "0"),
                                                                       hidCommandXML = GetHidCommandElement(e.xDev),
                                                                       gnpCommandsXML = GetGnpCommandElements(e.xDev),
                                                                       parameterXML = e.par
                                                                   });
                    // Without deviceAs the device stands alone. Missing identifiers become "",
                    // hidden defaults to "false" and overrideName to "true".
                    if (device.Element("deviceAs") == null)
                    {
                        DeviceXML deviceXML = new DeviceXML
                        {
                            vendorId = GetAttributeValue(device, "vendorId", ""),
                            productId = GetAttributeValue(device, "productId", ""),
                            productSubId = GetAttributeValue(device, "productSubId", ""),
                            productTypeId = GetAttributeValue(device, "productTypeId", ""),
                            deviceVersion = GetAttributeValue(device, "deviceVersion", ""),
                            hidden = GetAttributeValue(device, "hidden", "false"),
                            productName = GetElementValue(device, "productName", ""),
                            overrideName = GetElementValue(device, "overrideName", "true"),
                            ignoreChildAddressesXML = GetIgnoreChildAddressXMLElements(device.Element("ignoreChildAddresses"),null)
                        };
                        // ToList runs the deferred join for this device, including the command
                        // parsing.
                        deviceXML.deviceParametersXML = deviceParamsXML.ToList();
                        deviceListXML.Add(deviceXML);      
                    }
                    else
                    {
                        // The base is searched only among devices already added, so it must appear
                        // earlier in the file. productSubId is not part of the match. A missing
                        // deviceAs attribute becomes "" and matches only devices whose value is
                        // also "".
                        string deviceAsVendorId = GetAttributeValue(device.Element("deviceAs"), "vendorId", "");
                        string deviceAsProductId = GetAttributeValue(device.Element("deviceAs"), "productId", "");
                        string deviceAsProductTypeId = GetAttributeValue(device.Element("deviceAs"), "productTypeId", "");
                        string deviceAsVersion = GetAttributeValue(device.Element("deviceAs"), "deviceVersion", "");
                        IEnumerable<DeviceXML> test = from device1 in deviceListXML
                                                      where device1.vendorId == deviceAsVendorId
                                                      && device1.productId == deviceAsProductId
                                                      && device1.productTypeId == deviceAsProductTypeId
                                                      && device1.deviceVersion == deviceAsVersion
                                                      select device1;
                        // With no match, or with more than one, nothing is added for this device
                        // element.
                        if(test.Count() == 1)
                        {
                            DeviceXML deviceXML = test.First();
                            // Every attribute or element absent on this device is taken from the
                            // base.
                            DeviceXML newDeviceXML = new DeviceXML
                            {
                                vendorId = GetAttributeValue(device, "vendorId", deviceXML.vendorId),
                                productId = GetAttributeValue(device, "productId", deviceXML.productId),
                                productSubId = GetAttributeValue(device, "productSubId", deviceXML.productSubId),
                                productTypeId = GetAttributeValue(device, "productTypeId", deviceXML.productTypeId),
                                deviceVersion = GetAttributeValue(device, "deviceVersion", deviceXML.deviceVersion),
                                hidden = GetAttributeValue(device, "hidden", deviceXML.hidden),
                                productName = GetElementValue(device, "productName", deviceXML.productName),
                                overrideName = GetElementValue(device, "overrideName", deviceXML.overrideName),
                                ignoreChildAddressesXML = GetIgnoreChildAddressXMLElements(device.Element("ignoreChildAddresses"),deviceXML.ignoreChildAddressesXML)
                            };
                            // Copies the base parameters into a new list, so the replacements
                            // below leave the base device's list untouched. The command objects
                            // inside are still shared with the base.
                            IEnumerable<DeviceParamXML> xDevicesParamsXML = from par in deviceXML.deviceParametersXML
                                                                            select new DeviceParamXML
                                                                            {
                                                                                id = par.id,
                                                                                name = par.name,
                                                                                deviceDatatype = par.deviceDatatype,
                                                                                deviceAccess = par.deviceAccess,
                                                                                defaultValue = par.defaultValue,
                                                                                initByPc = par.initByPc,
                                                                                persistedByPc = par.persistedByPc,
                                                                                requiresConfigMode = par.requiresConfigMode,
                                                                                targetGnpAddress = par.targetGnpAddress,
                                                                                hidCommandXML = par.hidCommandXML,
                                                                                gnpCommandsXML = par.gnpCommandsXML,
                                                                                parameterXML = par.parameterXML
                                                                            };
                            newDeviceXML.deviceParametersXML = xDevicesParamsXML.ToList();
                            // Merges by id: a parameter of this device replaces the inherited one
                            // with the same id, or is appended if there is none. Example: base
                            // A(id 1), B(id 2) with own B'(id 2), C(id 3) gives A, B', C.
                            foreach (DeviceParamXML par in deviceParamsXML)
                            {
                                bool found = false;
                                for(int i = 0; i < newDeviceXML.deviceParametersXML.Count(); i++)
                                {
                                    if(par.id == newDeviceXML.deviceParametersXML[i].id)
                                    {
                                        newDeviceXML.deviceParametersXML[i] = par;
                                        found = true;
                                        break;
                                    }
                                }
                                if(!found)
                                {
                                    newDeviceXML.deviceParametersXML.Add(par);
                                }
                            }
                            deviceListXML.Add(newDeviceXML);
                        }
                    }
            }
                return deviceListXML;
        }
        return null;
        }
        /// <summary>
        /// Reads devices/childDevice elements much as GetDevicesXML reads devices, with three
        /// differences. vendorId and productSubId start as "". Parameter names missing from the
        /// global list are not reported and are dropped by the join. childDeviceAs matches on
        /// productTypeId and deviceVersion only.
        /// </summary>
        private List<DeviceXML> GetHeadsetsXML(XDocument deviceParametersDoc)
        {
            XElement[] headsets = deviceParametersDoc.Element("deviceParameters").Elements("devices").Elements("childDevice").ToArray();
            if (headsets != null)
            {
                List<DeviceXML> headsetListXML = new List<DeviceXML>();
                foreach (XElement headset in headsets)
                {
                    // Parameter elements need a name attribute even in a childDeviceAs entry,
                    // whose parameter elements are not otherwise read.
                    var xDeviceParameters = headset.Elements("parameters").Elements("parameter").ToArray();
                    IEnumerable<XElement> missingParameterName = from testPar in xDeviceParameters where testPar.Attribute("name") == null select testPar;
                    if (missingParameterName.Count() > 0)
                    {
                        throw new DeviceParametersFileException("Missing device parameter name attribute in :" + this.m_xmlConfigFile);
                    }
                    if (headset.Element("childDeviceAs") == null)
                    {
                        // hidden and overrideName are left null; ConvertXMLheadsets does not read
                        // them.
                        DeviceXML headsetXML = new DeviceXML
                        {
                            vendorId = "",
                            productSubId = "",
                            productId = GetAttributeValue(headset, "productId", ""),
                            productTypeId = GetAttributeValue(headset, "productTypeId", ""),
                            deviceVersion = GetAttributeValue(headset, "deviceVersion", ""),
                            productName = GetElementValue(headset, "productName", ""),
                            ignoreChildAddressesXML = GetIgnoreChildAddressXMLElements(headset.Element("ignoreChildAddresses"),null)
                            
                        };   
                        // Same deferred join as for devices, so the result follows the global
                        // parameter order. ToList below runs it.
                        IEnumerable<DeviceParamXML> deviceParamsXML = (from par in parametersXML
                                                                       from xDev in xDeviceParameters
                                                                       where par.name == xDev.Attribute("name").Value
                                                                       select new { par, xDev })
                                                                       .Select(e => new DeviceParamXML
                                                                       {
                                                                           id = e.par.id,
                                                                           name = e.par.name,
                                                                           deviceDatatype = GetElementValue(e.xDev, "deviceDatatype", "bool"),
                                                                           deviceAccess = GetElementValue(e.xDev, "deviceAccess", "NoAccess"),
                                                                           defaultValue = GetElementValue(e.xDev, "defaultValue", "false"),
                                                                           initByPc = GetElementValue(e.xDev, "initializedByPc", "false"),
                                                                           persistedByPc = GetElementValue(e.xDev, "persistedByPc", "false"),
                                                                           requiresConfigMode = GetElementValue(e.xDev, "requiresConfigMode", "false"),
                                                                           targetGnpAddress = GetElementValue(e.xDev, "targetGnpAddress", "0"),
                                                                           hidCommandXML = GetHidCommandElement(e.xDev),
                                                                           gnpCommandsXML = GetGnpCommandElements(e.xDev),
                                                                           parameterXML = e.par
                                                                       });
                        headsetXML.deviceParametersXML = deviceParamsXML.ToList();
                        headsetListXML.Add(headsetXML);
                    }
                    else
                    {
                        // As with deviceAs, only earlier child devices can serve as the base, and
                        // zero or several matches add nothing.
                        string headsetAsProductTypeId = GetAttributeValue(headset.Element("childDeviceAs"), "productTypeId", "");
                        string headsetAsVersion = GetAttributeValue(headset.Element("childDeviceAs"), "deviceVersion", "");
                        IEnumerable<DeviceXML> test = from headsetItem in headsetListXML
                                                      where headsetItem.productTypeId == headsetAsProductTypeId
                                                      && headsetItem.deviceVersion == headsetAsVersion
                                                      select headsetItem;
                        if (test.Count() == 1)
                        {
                            DeviceXML headsetXML = test.First();
                            // vendorId and productSubId can be set on a derived child device.
                            // Otherwise they stay "", as on the base.
                            DeviceXML newHeadsetXML = new DeviceXML
                            {
                                vendorId = GetAttributeValue(headset, "vendorId", headsetXML.vendorId),
                                productId = GetAttributeValue(headset, "productId", headsetXML.productId),
                                productSubId = GetAttributeValue(headset, "productSubId", headsetXML.productSubId),
                                productTypeId = GetAttributeValue(headset, "productTypeId", headsetXML.productTypeId),
                                deviceVersion = GetAttributeValue(headset, "deviceVersion", headsetXML.deviceVersion),
                                productName = GetElementValue(headset, "productName", headsetXML.productName),
                                ignoreChildAddressesXML = GetIgnoreChildAddressXMLElements(headset.Element("ignoreChildAddresses"),headsetXML.ignoreChildAddressesXML)
                            };
                            // The derived child device reuses the base's parameter list object as
                            // it is. Both entries therefore convert to the same parameters, and
                            // ConvertXMLdeviceParameters builds a separate array for each.
                            newHeadsetXML.deviceParametersXML = headsetXML.deviceParametersXML;
                            headsetListXML.Add(newHeadsetXML);
                        }
                    }
                }
                // The result keeps document order, with each derived child device placed where its
                // own element appeared.
                return headsetListXML;
            }
            return null;
        }
    }
}
