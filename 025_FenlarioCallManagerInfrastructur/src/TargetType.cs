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

        // The names the other layers and view models give the same three phones (the order of
        // the device's call status block: softphone, desk phone, mobile phone).
        SP = SoftPhone, Standard = SoftPhone, Parent = SoftPhone, StandardPhone = SoftPhone,
        HP = HardPhone, High = HardPhone, HP_PB = HardPhone, HeadsetPhone = HardPhone,
        MSH = MobilePhone, MP = MobilePhone, Mid = MobilePhone, MP_PB = MobilePhone, ModularPhone = MobilePhone,
    }
}
