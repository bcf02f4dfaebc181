/*
 * The licence overlay: shows the licence text in the current language and hides itself once the
 * user accepts or declines, telling MainWindow the answer through ReturnUserAnswer.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DisplayWPF
{
    public partial class EulaUserControl : UserControl
    {
        public event Action<bool> ReturnUserAnswer;

        public EulaUserControl()
        {
            InitializeComponent();
        }

        private void EulaUserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TitleTB.Text = Utility.StringFromTable("EulaTitle");
            LicenceTB.Text = Utility.StringFromTable("EulaText");
            AcceptBtn.Content = Utility.StringFromTable("Accept");
            DeclineBtn.Content = Utility.StringFromTable("Decline");
        }

        private void AcceptBtn_Click(object sender, RoutedEventArgs e)
        {
            Answer(true);
        }

        private void DeclineBtn_Click(object sender, RoutedEventArgs e)
        {
            Answer(false);
        }

        private void Answer(bool accept)
        {
            Visibility = Visibility.Hidden;
            ReturnUserAnswer?.Invoke(accept);
        }
    }
}
