using System;
using Fenlario.CallManager.PresentationLayer.Model;
using System.Windows;


namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// BatteryIndicatorViewModel class is used for binding BatteryIndicatorControl Property/Commands to View. 
    /// </summary>
    public class BatteryIndicatorViewModel : WorkspaceViewModel
    {
        #region constants
        
        private const int MININDEX = 0;
        private const int MAXINDEX = 4;
        #endregion

        #region Private variables
        private int _IndexLevel;
        private bool _IsCharging;
        private bool _IsLowBattery;
        private bool _IsLowBatteryBlink;
        #endregion
        private ThreadSafeObservableCollection<BatteryIndicatorModel> _BatteryIndicatorCollection;

        /// <summary>
        /// IndexLevel property is used for binding.
        /// </summary>
        public int IndexLevel
        {
            get { return _IndexLevel; }
            set
            {
                // Values outside 0..4 are silently ignored, leaving the current level, the
                // collection and the bound view unchanged.
                if (value >= MININDEX && value <= MAXINDEX)
                {
                    _IndexLevel = value;
                    // The collection is rebuilt before the change notification, so the view sees
                    // the new segments together with the new IndexLevel.
                    AddBatteryIndex();
                    OnPropertyChanged("IndexLevel");
                }
            }
        }

        /// <summary>
        /// IsCharging property is used for binding.
        /// </summary>
        public bool IsCharging
        {
            get { return _IsCharging; }
            set
            {
                _IsCharging = value;
                OnPropertyChanged("IsCharging");
            }
        }
        /// <summary>
        /// IsLowBatteryBlink property is used for binding.
        /// </summary>
        public bool IsLowBatteryBlink
        {
            get { return _IsLowBatteryBlink; }
            set
            {
                _IsLowBatteryBlink = value;
                OnPropertyChanged("IsLowBatteryBlink");
            }
        }
        /// <summary>
        /// IsLowBattery property is used for binding.
        /// </summary>
        public bool IsLowBattery
        {
            get { return _IsLowBattery; }
            set
            {
                _IsLowBattery = value;
                OnPropertyChanged("IsLowBattery");
            }
        }
        /// <summary>
        /// BatteryIndicatorCollection property is used for binding.
        /// </summary>
        public ThreadSafeObservableCollection<BatteryIndicatorModel> BatteryIndicatorCollection
        {
            get { return _BatteryIndicatorCollection; }
            set { _BatteryIndicatorCollection = value; }
        }
        public BatteryIndicatorViewModel()
        {
            BatteryIndicatorCollection = new ThreadSafeObservableCollection<BatteryIndicatorModel>();
        }

        /// <summary>
        /// The fields are set directly, so no notifications are raised and the collection stays
        /// empty until IndexLevel is next assigned.
        /// </summary>
        public BatteryIndicatorViewModel(int fIndexLevel, bool fIsCharging, bool fIsLowBatttery)
        {
            BatteryIndicatorCollection = new ThreadSafeObservableCollection<BatteryIndicatorModel>();
            _IsCharging = fIsCharging;
            _IndexLevel = fIndexLevel;
            _IsLowBattery = fIsLowBatttery;
        }

        #region Private methods
        /// <summary>
        /// This method is used to add the battery index 
        /// </summary>
        private void AddBatteryIndex()
        {
            BatteryIndicatorCollection.Clear();
            // While charging, one segment fewer is drawn as solid (none at level 0); IndexLevel
            // keeps the level. For example, level 3 while charging gives 2 solid segments and 2
            // blinking ones.
            int lSolidCount = _IsCharging ? Math.Max(_IndexLevel - 1, 0) : _IndexLevel;
            BatteryIndicatorModel lBatteryIndicatorModel;
            // A solid segment blinks only when the low-battery blink flag is set, so
            // UpdateBatteryStatus must set IsLowBatteryBlink before it assigns IndexLevel.
            for (int lIndex = 0; lIndex < lSolidCount; lIndex++)
            {
                lBatteryIndicatorModel = new BatteryIndicatorModel();
                lBatteryIndicatorModel.Index = lIndex;
                if (IsLowBatteryBlink)
                {
                    lBatteryIndicatorModel.IsBlinking = true;
                }
                else
                {
                    lBatteryIndicatorModel.IsBlinking = false; 
                }
                BatteryIndicatorCollection.Add(new BatteryIndicatorModel(lBatteryIndicatorModel));
            }
            // While charging, the segments from the solid count up to 4 are added as blinking, so
            // the indicator always shows 4 segments.
            if (_IsCharging)
            {
                // The literal 4 matches MAXINDEX, so the two values must be changed together.
                for (int lIndex = lSolidCount; lIndex < 4; lIndex++)
                {
                    lBatteryIndicatorModel = new BatteryIndicatorModel();
                    lBatteryIndicatorModel.Index = lIndex;
                    lBatteryIndicatorModel.IsBlinking = _IsCharging;
                    BatteryIndicatorCollection.Add(new BatteryIndicatorModel(lBatteryIndicatorModel));
                }
            }
         }
        #endregion
        #region Battery Status public methods
        ///<summary>
        ///This method is used for updating the battery status
        ///</summary>
        ///<param name="fIsCharging"> true if battery is being charged, false - otherwise</param>
        ///<param name="fIsLowBattery">true if battery is low, false - otherwise</param>
        ///<param name="fBatteryLevel"> Battery level in percent</param>
        public void UpdateBatteryStatus(bool fIsCharging, bool fIsLowBattery, int fBatteryLevel)
        {
            IsLowBattery = fIsLowBattery;
            IsCharging = fIsCharging;

            // The blink flag is cleared first, so any level other than the low band never keeps a
            // blink left over from an earlier update.
            IsLowBatteryBlink = false;
            // A zero reading gives an empty indicator unless the headset is charging. Zero while
            // charging falls through to the low band and gets level 1.
            if (fBatteryLevel == 0 && !fIsCharging && !fIsLowBattery)
            {
                IndexLevel = 0;
                return;
            }
            else if (fBatteryLevel == 0)
            {
                if (fIsLowBattery)
                {
                    IndexLevel = 0;
                    return;
                }

            }
            // Below 25 percent the battery is shown as low even when the caller passed
            // fIsLowBattery as false, but it blinks only when the caller reported low battery.
            if (fBatteryLevel == 0 || fBatteryLevel < 25)
            {
                IsLowBattery = true;
                if (fIsLowBattery)
                {
                    IsLowBatteryBlink = true;
                }
                else
                {
                    IsLowBatteryBlink = false;
                }
                IndexLevel = 1;
                return;
            }
            else if (fBatteryLevel >= 25 && fBatteryLevel < 50)
            {
                IndexLevel = 2;
                return;
            }
            else if (fBatteryLevel >= 50 && fBatteryLevel < 75)
            {
                IndexLevel = 3;
                return;
            }
            else if (fBatteryLevel >= 75 && fBatteryLevel <= 100)
            {
                IndexLevel = 4;
                return;
            }
        } 
        #endregion
    }
}
