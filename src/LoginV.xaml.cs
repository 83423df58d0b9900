/*
 * Code-behind for the login window. It creates a LoginVM as its DataContext and forwards button
 * clicks and password edits to it. When the view model raises Closed, the window copies the view
 * model's DialogResult and closes. It also reveals the password while the show button is held
 * down.
 */
using PDXpert.Windows.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDXpert
{
    /// <summary>
    /// Interaction logic for LoginV.xaml
    /// </summary>
    public partial class LoginV : Window
    {
        public LoginV()
        {
            InitializeComponent();

            DataContext = new LoginVM();
            ViewModel.Closed += ViewModel_Closed;
        }

        private void PasswordTextBox_Loaded(object sender, RoutedEventArgs e) //due to the different rendering of the control
        {
            // Runs once the text box is loaded, so its ActualHeight is known.
            ShowPasswordButton.Height = PasswordTextBox.ActualHeight;
        }

        private void ViewModel_Closed(object sender, EventArgs e)
        {
            // Assigning DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws.
            DialogResult = ViewModel.DialogResult;
            Close();
        }

        public LoginVM ViewModel { get => (LoginVM)DataContext; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.Login();
        }

        private void SaveLogs_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SaveLogs();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so each
            // change is pushed into the view model by hand.
            ViewModel.Password = ((PasswordBox)sender).Password;
        }

        //-----------------------------------------------------------------
        //show password
        //---

        private void ShowPassword_PreviewMouseDown(object sender, MouseEventArgs e)
        {
            ShowHiddenPassword(true);
        }

        private void ShowPassword_MouseLeave(object sender, MouseEventArgs e)
        {
            ShowHiddenPassword(false);
        }

        private void ShowPassword_PreviewMouseUp(object sender, MouseEventArgs e)
        {
            ShowHiddenPassword(false);
        }

        private void ShowHiddenPassword(bool show)
        {
            // Revealing copies the current password into the visible text box. Releasing the
            // button or moving the pointer off it hides the text again and returns focus to the
            // PasswordBox.
            if (show)
            {
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                PasswordTextBox.Text = PasswordBox.Password;
            }
            else
            {
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Focus();
            }
        }
    }
}
