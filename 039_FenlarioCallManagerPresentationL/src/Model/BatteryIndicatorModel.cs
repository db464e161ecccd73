/*
 * Holds one battery indicator segment's position and blink flag, plus a copy constructor.
 */
using System;
using System.Windows;

namespace Fenlario.CallManager.PresentationLayer.Model
{
    public class BatteryIndicatorModel
    {
        public BatteryIndicatorModel()
        {
        }

        /// <summary>
        /// Copies both values from the given instance; it throws if that instance is null.
        /// </summary>
        public BatteryIndicatorModel(BatteryIndicatorModel fBatteryIndicatorModel)
        {
            Index = fBatteryIndicatorModel.Index;
            IsBlinking = fBatteryIndicatorModel.IsBlinking;
        }

        public int Index { get; set; }

        public bool IsBlinking { get; set; }
    }
}
