/*
 * Describes one device parameter: its id, name, value type and access mode, plus flags; as a
 * struct it is copied on every assignment.
 */
namespace DeviceApi
{
    public enum DataType { Void, Boolean, Byte, Int16, Int32, String }

    public enum AccessMode { NotDeclared, Get, GetSet, Event }

    public struct ParameterAttributes
    {
        public int id;
        public string name;
        public DataType dataType;
        public AccessMode access;
        public bool isAbsolute;
        public bool isSetting;
        public bool isEvent;
        public bool requiresConfigMode;
    }
}
