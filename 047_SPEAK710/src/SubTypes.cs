namespace SPEAK710
{
    /// <summary>
    /// The speakerphone sub types a base reports (major type 8), as FamilyFactory names them.
    /// </summary>
    public enum SubTypes
    {
        Device = FamilyFactory.GNP_ID_SUPER_MARIO_DEVICE,
        DeviceExternal = FamilyFactory.GNP_ID_SUPER_MARIO_ELDERIX_DEVICE,
    }
}
