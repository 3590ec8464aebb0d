using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DeviceService;
using GalaSoft.MvvmLight.Ioc;
using NLog;
using NLog.Layouts;
using SerialPortTester.ViewModels;
using SerialPortTester.Views;

namespace SerialPortTester {
    /// <summary>
    /// Owns the device service for the whole app; StartDeviceService and StopDeviceService only
    /// forward to it.
    /// </summary>
    public class App : Application {
        private MainWindowViewModel mainWindowViewModel;
        public iDeviceService DeviceService;

        public override void Initialize() {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted() {
            // Set before the device service is made and started, so everything it logs is written
            // under this "SerialNumber".
            LogManager.Configuration.Variables["SerialNumber"] = "SerialPortTester";
            DeviceService = new global::DeviceService.DeviceService();
            DeviceService.AddDevice(global::DeviceService.Devices.UCB.Factory());
            DeviceService.StartAll();
            // Registers the locator before the window is built, so the MainWindowViewModel fetched
            // from SimpleIoc below can be resolved.
            Current.Resources["ViewModelLocator"] = new ViewModelLocator();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                // Content is loaded before the window gets its DataContext, so the first bindings
                // see loaded data.
                mainWindowViewModel = SimpleIoc.Default.GetInstance<MainWindowViewModel>();
                mainWindowViewModel.LoadContent();
                var mainWindow = new MainWindow {
                    DataContext = mainWindowViewModel,
                    WindowState = Avalonia.Controls.WindowState.Normal,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                    SystemDecorations = Avalonia.Controls.SystemDecorations.Full,
                    Width = 800,
                    Height = 1000
                };
                desktop.MainWindow = mainWindow;
                // Program.MainWin is only set here; a single view has no window, so under any other
                // lifetime it stays unassigned.
                Program.MainWin = mainWindow;
            } else if (ApplicationLifetime is ISingleViewApplicationLifetime single) {
                mainWindowViewModel = SimpleIoc.Default.GetInstance<MainWindowViewModel>();
                mainWindowViewModel.LoadContent();
                // A single view hosts a control and cannot take a window, so the main menu that the
                // window would show is the view.
                single.MainView = new MainMenuView { DataContext = mainWindowViewModel.MainView };
            }
            base.OnFrameworkInitializationCompleted();
        }

        public void StartDeviceService() {
            DeviceService.StartAll();
        }

        public void StopDeviceService() {
            DeviceService.StopAll();
        }
    }
}
