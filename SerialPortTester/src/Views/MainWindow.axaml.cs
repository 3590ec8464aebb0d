/*
 * Hosts the main window, keeping its view model once the window opens and closing the window when
 * F8 is released.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using SerialPortTester.ViewModels;

namespace SerialPortTester.Views
{
    public class MainWindow : Window
    {
        private MainWindowViewModel vm;

        public MainWindow()
        {
            this.InitializeComponent();
            this.Opened += MainWindow_Opened;
            this.KeyUp += MainWindow_KeyUp;
            this.Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
        }

        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // F8 closes the window only after Opened has found a non-null DataContext; until then
            // vm is null and the key is ignored.
            if (vm != null && e.Key == Key.F8)
            {
                this.Close();
            }
        }

        private void MainWindow_Opened(object sender, EventArgs e)
        {
            if (this.DataContext!=null)
            {
                // The cast throws InvalidCastException if DataContext holds any other type.
                vm = (MainWindowViewModel)this.DataContext;
                
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
