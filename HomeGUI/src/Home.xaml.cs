using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HomeGUI
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : Page
    {
        private readonly IProcessesManager _processesManager;
        private readonly UpdateNotificationVM _notification;

        public Home(IProcessesManager processesManager, UpdateNotificationVM notification)
        {
            _processesManager = processesManager;
            _notification = notification;

            InitializeComponent();

            VersionInfo.Text = string.Format(Strings.Home_Version_Info, _processesManager.GetPackageVersion());

            // The shared notification is the shell's model, so a notice fetched after this page was
            // built shows here too.
            DataContext = _notification;
        }

        // The shell reports the new session through its ProcessLaunched event and shows it from there.
        private void NewProcess_Click(object sender, RoutedEventArgs e)
        {
            _processesManager.CreateNewProcess((string)((Button)sender).Tag);
        }

        // Hides the notice on this page only; the next Home page shows it again.
        private void CloseNotification_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NotificationPanel.Visibility = Visibility.Collapsed;
        }

        // Clears the title of the shared notice, which hides it on every Home page of this run.
        private void DisableNotification_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _notification.title = string.Empty;
        }

        private void OpenUrl_Click(object sender, MouseButtonEventArgs e)
        {
            // explorer.exe passes the link to the default handler for its scheme.
            string url = (sender as TextBlock).Tag as string;
            System.Diagnostics.Process.Start("explorer.exe", $@"{url}");
        }
    }
}
