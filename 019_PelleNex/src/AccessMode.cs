/*
 * Parameter access modes; NotDeclared, GetSet and Get alias the first three.
 */
namespace PelleNex
{
    public enum AccessMode {  NoAccess, ReadWrite, ReadOnly, WriteOnly,
        NotDeclared = NoAccess, GetSet = ReadWrite, Get = ReadOnly, Event = 4 };
}
