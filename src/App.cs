using Xamarin.Forms;

namespace AudioUploader
{
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
