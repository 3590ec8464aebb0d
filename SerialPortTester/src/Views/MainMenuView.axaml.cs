/*
 * Loads this control's XAML markup through AvaloniaXamlLoader whenever InitializeComponent runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SerialPortTester.Views
{
    public partial class MainMenuView : UserControl
    {
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
