/*
 * The What's New overlay: its title names the version that MainWindow gives, its texts follow the
 * current language, and its Close button hides it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DisplayWPF
{
    public partial class WhatsNewUserControl : UserControl
    {
        public WhatsNewUserControl()
        {
            InitializeComponent();
        }

        public void UpdateTitle(string version)
        {
            TitleTB.Text = string.Format(Utility.StringFromTable("WhatsNewTitle"), version);
        }

        private void WhatsNewUserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            NotesTB.Text = Utility.StringFromTable("WhatsNewText");
            CloseBtn.Content = Utility.StringFromTable("Close");
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Hidden;
        }
    }
}
