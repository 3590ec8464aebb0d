using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using SerialPortTester.ViewModels;
using System;
using System.Threading.Tasks;

namespace SerialPortTester.Views
{
    /// <summary>
    /// Enthält die Logik und die Ausgabe der <see cref="UserControl"/> für die am Rand fixierte Menüleiste.
    /// </summary>
    public partial class MainMenuView : UserControl
    {
        private ScrollViewer sv;
        private MainMenuViewModel vm;

        /// <summary>
        ///   Initialisiert eine neue Instanz der <see cref="MainMenuView"/> Klasse.
        /// </summary>
        public MainMenuView()
        {
            InitializeComponent();
            // Runs without awaiting, so the constructor returns before the view model is linked;
            // a DataContext assigned or replaced later is linked the same way.
            AttachControlsAndVM();
            DataContextChanged += (sender, e) => AttachControlsAndVM();
        }

        private async void AttachControlsAndVM()
        {
            // The one-second wait gives the parent time to assign DataContext and build the visual
            // tree, since both are usually unset while the constructor runs.
            await Task.Delay(1000);

            sv = this.FindControl<ScrollViewer>("svLogging");

            // Zuweisung des DataContext (hier: der ihm zugewiesene ViewModel).
            if (vm != null)
                vm.ScrollViewer -= Vm_ScrollViewer;
            vm = (MainMenuViewModel)DataContext;

            // If DataContext is still unset after the wait, DataContextChanged tries again once it
            // is set.
            if (vm != null)
                vm.ScrollViewer += Vm_ScrollViewer;
        }

        private void Vm_ScrollViewer(object sender, EventArgs e) => sv.ScrollToEnd();
    }
}
