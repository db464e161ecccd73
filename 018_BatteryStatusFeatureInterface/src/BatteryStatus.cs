namespace BatteryStatusFeatureInterface
{
    /// <summary>
    /// Feature instance class that contains the battery status.
    /// </summary>
    public class BatteryStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether battery is being charged.
        /// </summary>
        public bool Charging { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether battery status is low.
        /// </summary>
        public bool BatteryLow { get; set; }

        /// <summary>
        /// Gets or sets the current percentage level of the battery.
        /// </summary>
        public int PercentageLevel { get; set; }
    }
}
