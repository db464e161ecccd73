namespace SPEAK710
{
    /// <summary>
    /// The speakerphone sub type a base reports (major type 8) for the Elderix variant, as FamilyFactory names it.
    /// </summary>
    public enum SubTypes
    {
        DeviceExternal = FamilyFactory.GNP_ID_SUPER_MARIO_ELDERIX_DEVICE,
    }
}
