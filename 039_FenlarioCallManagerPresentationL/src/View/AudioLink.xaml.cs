/*
 * Code-behind for the audio link user control; its only work is loading the XAML layout when the
 * control is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using Fenlario.CallManager.PresentationLayer.ViewModel;
using Fenlario.CallManager.Localization;
using Fenlario.CallManager.InfrastructureLayer;
namespace Fenlario.CallManager.PresentationLayer.View
{
    /// <summary>
    /// Interaction logic for AudioLink.xaml
    /// </summary>
    public partial class AudioLink : UserControl
    {
        public AudioLink()
        {
            InitializeComponent();
        }
    }
}
