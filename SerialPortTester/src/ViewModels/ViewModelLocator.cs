using Avalonia;
using DeviceService;
using GalaSoft.MvvmLight.Ioc;

namespace SerialPortTester.ViewModels
{
    /// <summary>
    /// Registers the app's device service and view models with SimpleIoc.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            SimpleIoc.Default.Register<iDeviceService>(() => ((App)Application.Current).DeviceService);
            SimpleIoc.Default.Register<MainMenuViewModel>();
            SimpleIoc.Default.Register<MainWindowViewModel>();
        }
    }
}
