namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// SoftPhone is 0, so an unset TargetType reads as SoftPhone. Reordering the members changes
    /// the stored numbers.
    /// </summary>
    public enum TargetType
    {
        SoftPhone,
        HardPhone,
        MobilePhone,
    }
}
