/*
 * A message-box window that adds a "do not ask me this again" check box. The constructor fills a
 * private model with the title, message, icon and one button per choice in the MessageBoxButton
 * value. It sets that model as DataContext before InitializeComponent, so the bindings see it when
 * the XAML loads. A button click stores that button's MessageBoxResult and the check box state,
 * then closes the window. If the window closes without a button, Result keeps its default value,
 * MessageBoxResult.None.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SharedGUIResources.Controls
{
    /// <summary>
    /// Provides a MessageBox window that contains a "Do not ask me this again"-check box
    /// </summary>
    public partial class YesNoDontAskMe : Window
    {
        private class MessageBoxModel
        {
            public string Title { get; set; }
            public string Message { get; set; }
            public string FaIcon { get; set; }
            public bool ShowRemindMe { get; set; }
            /// <summary>
            /// Read only when a button is clicked, to set IgnoreInFuture.
            /// </summary>
            public bool RemindMe { get; set; }
            public ObservableCollection<ButtonModel> Buttons { get; set; }

            public MessageBoxModel()
            {
                Buttons = new ObservableCollection<ButtonModel>();
            }
        }

        private class ButtonModel
        {
            public string Label { get; set; }
            public object Tag { get; set; }
        }

        /// <summary>
        /// Which button was clicked ?
        /// </summary>
        public MessageBoxResult Result { get; set; }
        /// <summary>
        /// Indicates if the "Do not ask me this again"-check box is selected.
        /// </summary>
        public bool IgnoreInFuture { get; set; }

        private MessageBoxModel _model = new MessageBoxModel();

        public YesNoDontAskMe(string message, string title = "Dialog", MessageBoxButton buttons = MessageBoxButton.OK, bool showRemindMe = false, string icon = "")
        {
            _model.Title = title;
            _model.Message = message;
            _model.ShowRemindMe = showRemindMe;
            _model.FaIcon = icon;
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    // The underscore in each label marks the access key, so Alt with O, C, Y or N
                    // works like a click.
                    _model.Buttons.Add(new ButtonModel { Label = "_Ok", Tag = MessageBoxResult.OK });
                    break;
                case MessageBoxButton.OKCancel:
                    _model.Buttons.Add(new ButtonModel { Label = "_Ok", Tag = MessageBoxResult.OK });
                    _model.Buttons.Add(new ButtonModel { Label = "_Cancel", Tag = MessageBoxResult.Cancel });
                    break;
                case MessageBoxButton.YesNo:
                    _model.Buttons.Add(new ButtonModel { Label = "_Yes", Tag = MessageBoxResult.Yes });
                    _model.Buttons.Add(new ButtonModel { Label = "_No", Tag = MessageBoxResult.No });
                    break;
                case MessageBoxButton.YesNoCancel:
                    _model.Buttons.Add(new ButtonModel { Label = "_Yes", Tag = MessageBoxResult.Yes });
                    _model.Buttons.Add(new ButtonModel { Label = "_No", Tag = MessageBoxResult.No });
                    _model.Buttons.Add(new ButtonModel { Label = "_Cancel", Tag = MessageBoxResult.Cancel });
                    break;
            }

            this.DataContext = _model;

            InitializeComponent();

            // These sizes are added after InitializeComponent, so they add to the size the XAML
            // sets: 20 more height for the check box row and 30 more width for the icon.
            if (showRemindMe)
                this.Height += 20;

            if (!string.IsNullOrEmpty(icon))
                this.Width += 30;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must hold a MessageBoxResult, as each ButtonModel.Tag does; any
            // other Tag makes this cast fail.
            Result = (MessageBoxResult)(sender as Control).Tag;
            IgnoreInFuture = _model.RemindMe;
            Close();
        }
    }
}
