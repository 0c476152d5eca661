/*
 * Sets MainPage as the app's main page and keeps the Firebase database URL and storage bucket name
 * in two static strings.
 */
using Xamarin.Forms;

namespace AudioUploader
{
    public class App : Application
    {
        public static string DatabaseUrl = "https://your-project-id.firebaseio.com/";
        public static string StorageBucket = "audio-files.example";

        public App()
        {
            MainPage = new MainPage();
        }
    }
}
