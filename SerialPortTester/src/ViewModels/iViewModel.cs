/*
 * Lets a view model load and release its content on demand.
 */
namespace SerialPortTester.ViewModels
{
    public interface iViewModel
    {
        void LoadContent();
        void UnloadContent();
    }
}
