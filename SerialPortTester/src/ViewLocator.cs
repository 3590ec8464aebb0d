/*
 * Picks the view for any ViewModelBase by swapping ViewModel for View in its full type name and
 * creating that type, or shows a Not Found text when no type has that name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GalaSoft.MvvmLight;

namespace SerialPortTester
{
    /// <summary>
    /// Builds the view named like the view model: SerialPortTester.ViewModels.XViewModel gives
    /// SerialPortTester.Views.XView.
    /// </summary>
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object data)
        {
            // Replace changes every occurrence, namespace included.
            var name = data.GetType().FullName.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
                return (Control)Activator.CreateInstance(type);

            return new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object data) => data is ViewModelBase;
    }
}
