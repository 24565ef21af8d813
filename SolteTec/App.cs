/*
 * Keeps app-wide public static values (an unset fcm_token and three base URLs) and shows a new
 * MainPage as the root page on construction.
 */
using Xamarin.Forms;

namespace SolteTec
{
    public class App : Application
    {
        public static string fcm_token;
        public static string baseUrl = "http://mgw.groupware.example";
        public static string baseMailUrl1 = "http://mail.groupware.example";
        public static string baseMailUrl2 = "http://webmail.groupware.example";

        public App()
        {
            MainPage = new MainPage();
        }
    }
}
