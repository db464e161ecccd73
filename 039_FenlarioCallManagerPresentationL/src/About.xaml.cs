using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Threading;
using Fenlario.CallManager.PresentationLayer;
using Fenlario.CallManager.Localization;
using Fenlario.CallManager.PresentationLayer.Properties;
using System.Windows.Interop;
using Fenlario.CallManager.InfrastructureLayer;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using Fenlario.CallManager.PresentationLayer.View;
using Fenlario.CallManager.PresentationLayer.Controls;
using Fenlario.CallManager.PresentationLayer.ViewModel;
using System.Reflection;

namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            Version fVersion = Assembly.GetEntryAssembly().GetName().Version;
            tbVersion.Text += @" " + fVersion.ToString();
        }
        private void Button_Click(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Key up event which gets triggered when some key is pressed on the keyboard. 
        /// If ESC key is pressed then the About window gets closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="fKeyEventArgs"></param>
        private void Window_KeyUp(Object sender, KeyEventArgs fKeyEventArgs)
        {
            // Escape closes the window only without modifiers, so for example Shift+Escape is
            // ignored.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (fKeyEventArgs.Key)
                {
                    case Key.Escape:
                        this.Close();
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
