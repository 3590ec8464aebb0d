using GalaSoft.MvvmLight;

namespace SerialPortTester.ViewModels
{
    /// <summary>
    /// The window's view model; its only content is the main menu.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, iViewModel
    {
        public MainMenuViewModel MainView { get; }

        public MainWindowViewModel(MainMenuViewModel mainView)
        {
            MainView = mainView;
        }

        public void LoadContent() => MainView.LoadContent();

        public void UnloadContent() => MainView.UnloadContent();
    }
}
