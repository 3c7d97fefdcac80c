using Xamarin.Forms;

namespace NorvoRo
{
    /// <summary>
    /// The app's start: the phone creates App, which opens the map screen.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
