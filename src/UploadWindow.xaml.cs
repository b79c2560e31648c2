/*
 * Shows a dialog for one detected file, where the user picks a session from a searchable combo box
 * and uploads the file under a name they enter. The constructor fills the name from the file name
 * and the delete checkbox from saved settings, then starts loading sessions. The loaded session
 * list drives both the combo box filter and the fallback lookup in the upload handler. An upload
 * first waits until the file can be opened exclusively, then sends it, and on success saves the
 * delete choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Data;

namespace SyreNo;

public partial class UploadWindow : Window
{
    public string? CurrentFilePath { get; private set; }
    private List<PrisatixSession> allSessions = new();

    public UploadWindow(string filePath)
    {
        InitializeComponent();
        CurrentFilePath = filePath;
        lblFileInfo.Text = $"Neue Datei erkannt: {Path.GetFileName(filePath)}";

        txtFileName.Text = Path.GetFileNameWithoutExtension(filePath);

        var settings = SettingsManager.Load();
        chkDelete.IsChecked = settings.DeleteAfterUpload;

        // This call is not awaited, so the constructor returns while sessions load, and the combo
        // box stays disabled until they arrive.
        LoadSessionsAsync();
    }

    private async void LoadSessionsAsync()
    {
        cmbSessions.IsEnabled = false;

        allSessions = await ApiService.GetSessionsAsync();

        // An empty result closes this dialog and opens the login window instead of offering an
        // empty list.
        if (allSessions.Count == 0)
        {
            MessageBox.Show("Sitzung abgelaufen oder keine Akten gefunden. Bitte neu einloggen.", "Fehler");
            base.Close();
            ((App)System.Windows.Application.Current).ShowLoginWindow();
            return;
        }

        cmbSessions.ItemsSource = allSessions;

        // The filter is set on the default view that the combo box shares, so the text-changed
        // handler only has to call Refresh to apply it again. Matching ignores case and looks for
        // substrings, so typing "ab" matches a customer named "Mabel".
        var view = CollectionViewSource.GetDefaultView(cmbSessions.ItemsSource);
        view.Filter = item =>
        {
            if (string.IsNullOrEmpty(cmbSessions.Text)) return true;
            var s = (PrisatixSession)item;
            var search = cmbSessions.Text.ToLower();
            // Suche in Kennzeichen, Kunde oder Schlüssel
            return (s.Key != null && s.Key.ToLower().Contains(search)) ||
                   (s.Customer != null && s.Customer.ToLower().Contains(search)) ||
                   (s.Plate != null && s.Plate.ToLower().Contains(search));
        };

        cmbSessions.IsEnabled = true;
    }

    private void CmbSessions_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (cmbSessions.ItemsSource != null)
        {
            var view = CollectionViewSource.GetDefaultView(cmbSessions.ItemsSource);
            view.Refresh();
            // Opening the drop-down shows the filtered matches while the user types.
            cmbSessions.IsDropDownOpen = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => base.Close();

    private async void BtnUpload_Click(object sender, RoutedEventArgs e)
    {
        var selectedSession = cmbSessions.SelectedItem as PrisatixSession;
        // Typed text with no selected item falls back to an exact DisplayName match, so text that
        // differs in case matches nothing and the user is asked to choose from the list.
        if (selectedSession == null && !string.IsNullOrWhiteSpace(cmbSessions.Text))
        {
            selectedSession = allSessions.FirstOrDefault(s => s.DisplayName == cmbSessions.Text);
        }

        if (selectedSession == null || string.IsNullOrEmpty(selectedSession.Key))
        {
            MessageBox.Show("Bitte wählen Sie eine Akte aus der Liste aus.", "Hinweis");
            return;
        }

        string sessionKey = selectedSession.Key;
        string docType = txtFileName.Text.Trim();
        bool isSecret = chkSecret.IsChecked == true;
        bool deleteAfter = chkDelete.IsChecked == true;

        if (string.IsNullOrEmpty(docType))
        {
            MessageBox.Show("Bitte geben Sie einen Dateinamen ein.", "Hinweis");
            return;
        }

        btnUpload.IsEnabled = false;
        btnUpload.Content = "Lädt hoch...";

        // Makes up to 10 attempts 500 ms apart, so the wait lasts about five seconds at most.
        bool fileReady = await WaitForFileAsync(CurrentFilePath!);

        if (!fileReady)
        {
            MessageBox.Show("Die Datei wird noch von einem anderen Programm (z.B. Drucker) verwendet. Bitte versuchen Sie es gleich nochmal.", "Fehler");
            btnUpload.IsEnabled = true;
            btnUpload.Content = "Hochladen";
            return;
        }

        var result = await ApiService.UploadDocumentAsync(sessionKey, CurrentFilePath!, docType, isSecret);

        if (result.Success)
        {
            // The delete choice is stored only after a successful upload.
            var s = SettingsManager.Load();
            s.DeleteAfterUpload = deleteAfter;
            SettingsManager.Save(s);

            if (deleteAfter)
            {
                // A failed delete is ignored, and the dialog closes anyway.
                try { File.Delete(CurrentFilePath!); } catch { }
            }
            base.Close();
        }
        else
        {
            MessageBox.Show(result.Message, "Fehler beim Upload");
            btnUpload.IsEnabled = true;
            btnUpload.Content = "Hochladen";
        }
    }

    private async Task<bool> WaitForFileAsync(string filePath)
    {
        int retries = 10;
        while (retries > 0)
        {
            // Opening with FileShare.None fails while another process holds the file. The stream
            // is disposed at once, so the lock is released before the upload.
            try
            {
                using FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                // A missing file also raises an IOException and is retried until false is
                // returned, while other exceptions escape the loop.
                retries--;
                await Task.Delay(500);
            }
        }
        return false;
    }
}
