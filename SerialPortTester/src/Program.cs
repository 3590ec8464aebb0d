using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace SerialPortTester
{
    public class Program
    {
        /// <summary>
        /// The main window, set by App once it is built; Exit closes it.
        /// </summary>
        public static Window MainWin;

        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

        public static bool IsRunningInLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
