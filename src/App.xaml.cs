/*
 * Runs the app as a tray program with no main window. On startup it holds a named mutex to stay a
 * single instance, makes sure the upload folder and the autostart shortcut exist, adds the tray
 * icon and starts watching the upload folder for new PDF files. Each new PDF opens an upload
 * window on the UI thread; if a window for the same path is already open, that window is brought
 * to the front instead. The login window appears at startup when the URL, email or stored password
 * is missing, and at most one login window is open at a time.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SyreNo
{
    public partial class App : Application
    {
        private NotifyIcon? trayIcon;
        private FileSystemWatcher? fileWatcher;
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the life of the process; a
        /// second instance then finds the name already taken.
        /// </summary>
        private static System.Threading.Mutex? singleInstanceMutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Closing the login or upload windows would otherwise end the app; with this setting
            // it runs until Shutdown is called explicitly.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Prevent multiple instances
            singleInstanceMutex = new System.Threading.Mutex(true, "SyreNoSingleInstanceMutex", out bool isNewInstance);
            // isNewInstance is false when another process already owns the mutex, so this copy
            // exits at once.
            if (!isNewInstance)
            {
                Application.Current.Shutdown();
                return;
            }

            // Ensure Upload Folder exists
            SettingsManager.EnsureUploadFolderExists();

            // Ensure Autostart is Set
            AutostartHelper.SetAutostart();

            InitializeTrayIcon();
            StartFileWatcher();

            // Prüfen ob bereits eingeloggt. Wenn nicht, Login Fenster zeigen.
            UserSettings settings = SettingsManager.Load();
            // If any of the three values is missing, the user counts as not logged in.
            if (string.IsNullOrEmpty(settings.SystemUrl) || string.IsNullOrEmpty(settings.Email) || string.IsNullOrEmpty(settings.EncryptedPassword))
            {
                ShowLoginWindow();
            }
        }

        private void InitializeTrayIcon()
        {
            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Information;
            trayIcon.Text = "SyreNo";
            trayIcon.Visible = true;

            var contextMenu = new ContextMenuStrip();
            
            contextMenu.Items.Add("Upload-Ordner öffnen", null, (s, ev) => 
            {
                System.Diagnostics.Process.Start("explorer.exe", SettingsManager.UploadFolder);
            });
            
            contextMenu.Items.Add("Einstellungen / Login", null, (s, ev) => 
            {
                ShowLoginWindow();
            });
            
            // A lone "-" item is rendered as a separator line.
            contextMenu.Items.Add("-");
            
            contextMenu.Items.Add("Beenden", null, (s, ev) => 
            {
                // Hides the icon before shutdown so it does not linger in the tray after the
                // process ends.
                if (trayIcon != null) trayIcon.Visible = false;
                Application.Current.Shutdown();
            });

            trayIcon.ContextMenuStrip = contextMenu;
            
            // Doppelklick öffnet auch direkt die Settings
            trayIcon.DoubleClick += (s, ev) => ShowLoginWindow();
        }

        private void StartFileWatcher() 
        {
            fileWatcher = new FileSystemWatcher(SettingsManager.UploadFolder);
            fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            fileWatcher.Filter = "*.pdf"; // Standard: Nur PDFs hochladen
            
            // Only Created is handled, so a file renamed into the folder or overwritten there
            // opens no window.
            fileWatcher.Created += FileWatcher_Created;
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Watcher events arrive on a thread-pool thread; Dispatcher.Invoke runs the work on the UI
        /// thread and blocks the watcher thread until that work finishes.
        /// </summary>
        private void FileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Muss im UI Thread laufen wegen MessageBox/Window
            Current.Dispatcher.Invoke(() =>
            {
                // Prüfen ob eingeloggt
                var settings = SettingsManager.Load();
                // Only the URL is checked here; when it is missing, the login window opens and the
                // new file gets no upload window.
                if (string.IsNullOrEmpty(settings.SystemUrl))
                {
                    ShowLoginWindow();
                    return;
                }

                // Prüfen ob Fenster für diese Datei SCHON OFFEN ist 
                foreach (Window w in Current.Windows)
                {
                    // Matching on the full path keeps a second window from opening when the
                    // watcher reports the same file again.
                    if (w is UploadWindow uw && uw.CurrentFilePath == e.FullPath)
                    {
                        uw.Activate();
                        return; // Fenster ist schon da, nichts tun
                    }
                }

                // Upload Fenster für Kontrolle und Kunden-Auswahl öffnen
                var uploadWin = new UploadWindow(e.FullPath);
                uploadWin.Show();
                uploadWin.Activate();
            });
        }

        /// <summary>
        /// Brings an existing login window forward instead of opening a second one; it is reached
        /// from startup, the tray menu, a double-click and the watcher.
        /// </summary>
        public void ShowLoginWindow()
        {
            foreach (Window w in Current.Windows)
            {
                if (w is LoginWindow)
                {
                    w.Activate();
                    return;
                }
            }
            
            var loginWin = new LoginWindow();
            loginWin.Show();
        }
    }
}
