/*
 * Groups the view models of the status bar's controls, creates each of them in its constructor,
 * and gives the owner one place to push device updates. Write-only properties such as DockedType,
 * ConferenceStatus, RecordingStatus, AudioLinkStatus and AudioLinkOpenStatus forward each value to
 * the matching child view model, so the children must exist before those setters are used.
 * MuteStatus and UpdateBatteryStatus work the same way, and MuteStatus can also be read back.
 */
using System;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// ViewModel which encompasses all the viewmodels of controls in the status bar.
    /// </summary>
    public class StatusBarViewModel: WorkspaceViewModel
    {
        #region Fields
        /// <summary>
        /// The children are exposed through plain properties whose setters do not call
        /// OnPropertyChanged, so replacing one is not announced the way child state changes are.
        /// </summary>
        private BatteryIndicatorViewModel _BatteryIndicatorVM;
        public DockViewModel _DockVM;
        public AudioLinkViewModel _AudioLinkVM;
        public MuteViewModel _MuteVM;
        public RecordingViewModel _RecordingVM;
        public ConferenceHeadsetViewModel _ConferenceHeadsetVM;
        public OptionsViewModel _OptionsVM;
        #endregion

        #region Properties

        #region BatteryIndicator
        public BatteryIndicatorViewModel BatteryIndicatorVM
        {
            get
            {
                return _BatteryIndicatorVM;
            }
            set
            {
                _BatteryIndicatorVM = value;
            }
        }

        #endregion
        #region Dock
        public DockViewModel DockVM
        {
            get
            {
                return _DockVM;
            }
            set
            {
                _DockVM = value;
            }
        }
        /// <summary>
        /// Write-only: converts an InfrastructureLayer DockedType value, received as an int, into
        /// the DockType shown by the dock control. A value that matches no case leaves DockState as
        /// it was.
        /// </summary>
        public int DockedType
        {
            set
            {
                switch (value)
                {

                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_PRIMARY:
                        {
                            this._DockVM.DockState = DockType.Primary;
                            break;
                        }
                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_SECONDARY:
                        {
                            this._DockVM.DockState = DockType.Secondary;
                            break;
                        }
                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_NEW:
                        {
                            this._DockVM.DockState = DockType.New;
                            break;
                        }
                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_INCOMPATIBLE:
                        {
                            this._DockVM.DockState = DockType.Incompatible;
                            break;
                        }
                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_NOT_SUPPORTED:
                        {
                            this._DockVM.DockState = DockType.NoDockSupport;
                            break;
                        }
                    case (int)InfrastructureLayer.Enumerators.DockedType.CM_DOCK_UNDOCK:
                        {
                            this._DockVM.DockState = DockType.None;
                            break;
                        }

                }
            }
        }
        #endregion        
        #region Public methods
        /// <summary>
        /// Passes charging, low-battery and level straight through; the battery indicator view
        /// model holds all display logic for them.
        /// </summary>
        public void UpdateBatteryStatus(Boolean fIsCharging, Boolean fIsLowBattery, Int32 fBatteryLevel)
        {
            this._BatteryIndicatorVM.UpdateBatteryStatus(fIsCharging, fIsLowBattery, fBatteryLevel);
        }
        /// <summary>
        /// The only forwarder that can also be read; the getter returns the mute child's current
        /// IsMute flag rather than a copy held here.
        /// </summary>
        public Boolean MuteStatus
        {
            get
            {
                return this._MuteVM.IsMute;

            }
            set
            {
                this._MuteVM.IsMute = value;
            }
        }
        /// <summary>
        /// Each of these setters writes directly into its child view model, so any change
        /// notification comes from that child's own property.
        /// </summary>
        public Boolean ConferenceStatus
        {
            set
            {
                this._ConferenceHeadsetVM.EnableConferenceHeadset = value;
            }
        }
        public Boolean RecordingStatus
        {
            set
            {
                this._RecordingVM.IsRecording = value;
            }
        }
        public AudioLinkType AudioLinkStatus
        {
            set
            {
                this._AudioLinkVM.AudioLinkState = value;
            }
        }
        /// <summary>
        /// Controls only the visibility of the audio link control, separate from AudioLinkStatus,
        /// which sets its displayed state.
        /// </summary>
        public Boolean AudioLinkOpenStatus
        {
            set
            {
                _AudioLinkVM.IsVisible = value;
            }
        }
        #endregion
        #region AudioLink
        public AudioLinkViewModel AudioLinkVM
        {
            get
            {
                return _AudioLinkVM;
            }
            set
            {
                _AudioLinkVM = value;
            }
        }
        #endregion
        #region Mute
        public MuteViewModel MuteVM
        {
            get
            {
                return _MuteVM;
            }
            set
            {
                _MuteVM = value;
            }
        }
        #endregion        
       
        #region Recording
        public RecordingViewModel RecordingVM
        {
            get
            {
                return _RecordingVM;
            }
            set
            {
                _RecordingVM = value;
            }
        }
        #endregion
        #region Conference
        public ConferenceHeadsetViewModel ConferenceHeadsetVM
        {
            get
            {
                return _ConferenceHeadsetVM;
            }
            set
            {
                _ConferenceHeadsetVM = value;
            }
        }
        #endregion
        #endregion
       
        
        /// <summary>
        /// Creates one child per control so every forwarder has a target from the start; the mute
        /// child receives true as its constructor argument.
        /// </summary>
        public StatusBarViewModel()
            : base()
        {
            this.BatteryIndicatorVM = new BatteryIndicatorViewModel();
            this.DockVM = new DockViewModel();
            this.AudioLinkVM = new AudioLinkViewModel();
            this.MuteVM = new MuteViewModel(true);
            this.RecordingVM = new RecordingViewModel();
            this.ConferenceHeadsetVM = new ConferenceHeadsetViewModel();
        }
    }
}
