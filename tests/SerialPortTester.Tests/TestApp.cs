using System.Reflection;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using SerialPortTester.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// One App for all the tests, as the program has one.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The tests share the one board of stubs/board and the one main window, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialPortTester.Tests
{
    /// <summary>
    /// The tester's own App on Avalonia's headless platform. It gets a desktop lifetime, as
    /// Program.Main gives it, so OnFrameworkInitializationCompleted builds the device service, the
    /// board driver, the view models and the main window. The lifetime itself is never started, and
    /// a closed window does not end it, so that closing one in a test leaves the others running.
    /// </summary>
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp()
        {
            // The port's DataReceived and the commands' timers run on the thread pool; on a machine
            // with two cores the test host's own waiting threads would hold them back.
            ThreadPool.SetMinThreads(16, 16);
            var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
            // The headless session sets the app up itself, so the lifetime goes where
            // SetupWithLifetime would put it; once set up, an Application refuses a new lifetime.
            typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
            return builder;
        }
    }
}
