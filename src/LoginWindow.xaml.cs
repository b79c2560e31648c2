/*
 * Lets the user enter a server URL, email and password, and checks them with
 * ApiService.LoginAsync. Only on success does it save them, with the password encrypted, together
 * with the returned role. The fields start out filled from the saved settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyreNo
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            LoadExistingData();
        }

        private void LoadExistingData()
        {
            var settings = SettingsManager.Load();
            txtUrl.Text = settings.SystemUrl;
            txtEmail.Text = settings.Email;
            txtPassword.Password = SettingsManager.Decrypt(settings.EncryptedPassword);
        }

        /// <summary>
        /// The button is disabled while the check runs so a second login cannot start; every
        /// failure path goes through ShowError, which enables the button again.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            lblError.Visibility = Visibility.Collapsed;
            btnSave.IsEnabled = false;
            btnSave.Content = "Prüfe...";

            string url = txtUrl.Text.Trim();
            string email = txtEmail.Text.Trim();
            string pass = txtPassword.Password;

            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
            {
                ShowError("Bitte füllen Sie alle Felder aus.");
                return;
            }

            var result = await ApiService.LoginAsync(url, email, pass);

            if (result.Success)
            {
                // Save
                var settings = SettingsManager.Load();
                settings.SystemUrl = url;
                settings.Email = email;
                settings.EncryptedPassword = SettingsManager.Encrypt(pass);
                settings.Role = result.Role;
                SettingsManager.Save(settings);

                MessageBox.Show("Login erfolgreich. Das Tool überwacht nun im Hintergrund den Ordner.", "PRISATIX Setup", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            else
            {
                ShowError(result.ErrorMessage);
            }
        }

        /// <summary>
        /// Restores the button text and enabled state that BtnSave_Click changed at its start.
        /// </summary>
        private void ShowError(string msg)
        {
            lblError.Text = msg;
            lblError.Visibility = Visibility.Visible;
            btnSave.IsEnabled = true;
            btnSave.Content = "Speichern & Login prüfen";
        }
    }
}
