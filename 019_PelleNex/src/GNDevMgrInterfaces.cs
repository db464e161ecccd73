/*
 * Plain data holders with public fields and no methods: DeviceParameter describes one parameter
 * and carries one HidCommand plus an array of GnpCommand entries.
 */
using GNDeviceInterface;

namespace PelleNex
{
    internal class HidCommand
    {
        public UsageType usageType;
        public ReportType reportType;
        public bool absolute;
        public ushort page;
        public ushort usage;
    }

    internal class GnpCommand
    {
        public CmdAttribute cmdAttribute;

        public DeviceDataType deviceDataType;

        public byte mainCmd;

        public byte subCmd;

        public byte lengthsField;

        public byte dataStart;

        public byte dataLength;

        public string fileName;
        public bool toPC;

        public byte[] basePacket;
    }

    /// <summary>
    /// Nothing here sets field values, so reference fields stay null and numeric fields zero until
    /// a caller assigns them.
    /// </summary>
    internal class DeviceParameter
    {
        public int id;                         

        public string name;

        public bool deviceAbsolute;

        public bool initByPc;  
        
        public bool persistedByPc; 
        
        public bool requiresConfigMode; 
        
        public int targetGnpAddress;  
        
        /// <summary>
        /// Typed as object, so any value fits and readers must cast to the expected type.
        /// </summary>
        public object defaultValue;

        public AccessMode deviceAccess;

        public DeviceDataType deviceDatatype;

        public HidCommand hidCommand;

        public GnpCommand[] gnpCommands;

        public ParameterAttributes parameterAttributes;
    }
}
