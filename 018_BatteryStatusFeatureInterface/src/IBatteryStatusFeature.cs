namespace BatteryStatusFeatureInterface
{
    /// <summary>
    /// Extension to be used by OEMs to get the battery status of the vehicle.
    /// </summary>
    public interface IBatteryStatusFeature
    {
        /// <summary>
        /// Get the battery status of the vehicle.
        /// </summary>
        /// <value>
        /// This value contains:
        /// 1) Charging: If true, battery is being charged.
        /// 2) BatteryLow: If true, battery status is low.
        /// 3) PercentageLevel: Current percentage level of the battery.
        /// </value>
        BatteryStatus BatteryStatus { get; }
    }
}
