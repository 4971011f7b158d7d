using System.Windows;

namespace GarneVel.DeployAssistant.View
{
    public class ViewHelper
    {
        public static ViewHelper Instance { get; } = new ViewHelper();

        /// <summary>
        /// Makes the application's main window: hidden, it gives the app the window handle that
        /// receives power notifications.
        /// </summary>
        public void RegisterView()
        {
            Application.Current.MainWindow = new Window
            {
                Width = 0,
                Height = 0,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Visibility = Visibility.Hidden
            };
        }
    }
}
