/*
 * View model for the login window. The constructor loads saved settings through a LoginService to
 * prefill user name, server and encryption. Login then calls LoginService.LoginAsync, waits out
 * and retries temporary failures, and raises Closed when done so the window can close with
 * DialogResult. Other failures are shown in Message, and input is re-enabled for another try.
 * SaveLogs zips the local log folder into a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NLog;
using PDXpert.Client;
using PDXpert.Properties;

namespace PDXpert.Windows.ViewModels
{
    public class LoginVM : INotifyPropertyChanged, IDisposable
    {
        private readonly static Logger log = LogManager.GetCurrentClassLogger();

        #region INotifyPropertyChanged

        /// <summary>
        /// Backing delegate for the explicit event accessors, so Dispose can drop every subscriber
        /// at once.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                propertyChanged += value;
            }
            remove
            {
                propertyChanged -= value;
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Copying to a local first means a handler removed on another thread cannot leave a
            // null between the check and the call.
            PropertyChangedEventHandler handler = propertyChanged;
            if (handler != null) handler(this, e);
        }

        private bool formMaximizeBox = true;
        public bool FormMaximizeBox
        {
            get { return formMaximizeBox; }
            set
            {
                // Every setter follows this pattern: the notification fires only when the value
                // actually changes.
                if (!EqualityComparer<bool>.Default.Equals(value, formMaximizeBox))
                {
                    formMaximizeBox = value;
                    OnPropertyChanged(nameof(FormMaximizeBox));
                }
            }
        }

        private string formTitle;
        public string FormTitle
        {
            get { return formTitle; }
            set
            {
                if (!EqualityComparer<string>.Default.Equals(value, formTitle))
                {
                    formTitle = value;
                    OnPropertyChanged(nameof(FormTitle));
                }
            }
        }

        /// <summary>
        /// Plain property with no notification; the window reads it only when Closed is raised.
        /// </summary>
        public bool DialogResult { get; set; }

        private bool formControlBox = true;
        public bool FormControlBox
        {
            get { return formControlBox; }
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(value, formControlBox))
                {
                    formControlBox = value;
                    OnPropertyChanged(nameof(FormControlBox));
                }
            }
        }

        protected void RaiseCloseEvent()
        {
            EventHandler handler = Closed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler Closed;

        public virtual void Dispose()
        {
            propertyChanged = null;
            Closed = null;
        }

        #endregion

        private readonly LoginService loginService;
        public LoginService LoginService { get => loginService; }
        public LoginService.StartupInfoData StartupInfoData { get; private set; }

        private string username;
        public string UserName
        {
            get { return username; }
            set
            {
                if (!EqualityComparer<string>.Default.Equals(value, username))
                {
                    username = value;
                    OnPropertyChanged(nameof(UserName));
                }
            }
        }

        private string password;
        public string Password
        {
            get { return password; }
            set
            {
                if (!EqualityComparer<string>.Default.Equals(value, password))
                {
                    password = value;
                    OnPropertyChanged(nameof(Password));
                }
            }
        }

        private string server;
        public string Server
        {
            get { return server; }
            set
            {
                if (!EqualityComparer<string>.Default.Equals(value, server))
                {
                    server = value;
                    OnPropertyChanged(nameof(Server));
                }
            }
        }

        private string message;
        public string Message
        {
            get { return message; }
            set
            {
                // Null and whitespace-only text become an empty string, so clearing an already
                // empty message raises no change.
                if (string.IsNullOrWhiteSpace(value)) value = "";

                if (!EqualityComparer<string>.Default.Equals(value, message))
                {
                    message = value;
                    OnPropertyChanged(nameof(Message));
                }
            }
        }

        private bool encryption;
        public bool Encryption
        {
            get { return encryption; }
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(value, encryption))
                {
                    encryption = value;
                    OnPropertyChanged(nameof(Encryption));
                }
            }
        }

        private bool resetSettings;
        public bool ResetSettings
        {
            get { return resetSettings; }
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(value, resetSettings))
                {
                    resetSettings = value;
                    OnPropertyChanged(nameof(ResetSettings));
                }
            }
        }

        private bool acceptsInput;
        public bool AcceptsInput
        {
            get { return acceptsInput; }
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(value, acceptsInput))
                {
                    acceptsInput = value;
                    OnPropertyChanged(nameof(AcceptsInput));
                }
            }
        }

        /// <summary>
        /// Settings live under the roaming application data folder and working files under the
        /// local one.
        /// </summary>
        public LoginVM() : this(
               Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PDXpert\settings.xml",
               System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDXpert"))
        {
        }

        public LoginVM(string settingsFile, string baseDir)
        {
            // Starts true; Login overwrites it after each attempt with whether startup data was
            // received.
            DialogResult = true;

            loginService = new LoginService(settingsFile, baseDir);
            // Writing the backing fields directly raises no PropertyChanged; the view reads these
            // values when it first binds.
            username = loginService.Settings.UserName;
            server = loginService.Settings.ServerName;
            encryption = loginService.Settings.Encrypt;
            password = "";

            AcceptsInput = true;

            Message = "";
        }

        /// <summary>
        /// async void: exceptions cannot reach the caller, so every failure is handled inside.
        /// </summary>
        public async void Login()
        {
            try
            {
                // Input stays disabled for the whole attempt, retry waits included. Only a failure
                // other than a temporary one re-enables it, since every other path closes the
                // window.
                AcceptsInput = false;
                int retry = 0;
                // The loop runs while retry is not negative, and success sets -1. A
                // TemporaryFailureException sets retry to its RetryInSeconds. With 5, the loop
                // waits five one-second steps down to 0 and then tries again. With 0, it tries
                // again at once. A negative value ends the loop with no startup data, so the
                // window closes with DialogResult false.
                while (retry >= 0)
                {
                    Message = "";
                    try
                    {
                        // Only Server is trimmed; user name and password are passed as entered.
                        StartupInfoData = await loginService.LoginAsync(UserName, Password, ResetSettings, Server.Trim(), Encryption);
                        retry = -1; //do not retry after successful login
                    }
                    catch (TemporaryFailureException ex)
                    {
                        Message = ex.Message;
                        retry = ex.RetryInSeconds;
                    }

                    string msg = Message;
                    for (; retry > 0; retry--)
                    {
                        // The sleep runs on a pool thread so the UI thread stays free during the
                        // countdown.
                        await Task.Factory.StartNew(() => System.Threading.Thread.Sleep(1000));
                        Message = msg;
                    }

                    DialogResult = StartupInfoData != null;
                }
                RaiseCloseEvent();
            }
            catch (Exception ex)
            {
                // If the message contains the login-name-or-password code, the code is stripped
                // for display and the event is logged as Info rather than Error.
                if (ex.Message.Contains(Resources.ErrorCode_LoginNameOrPassword))
                {
                    Message = ex.Message.Replace(Resources.ErrorCode_LoginNameOrPassword, "").Trim();
                    log.Info(ex.Message);
                }
                else
                {
                    Message = ex.Message;
                    log.Error(ex);
                }
                AcceptsInput = true;
            }

        }

        public void SaveLogs()
        {
            try
            {
                var dlg = new SaveFileDialog();
                dlg.Filter = "Zip (compressed) | *.zip";
                dlg.Title = Resources.ClientLogs_SaveAsTitle;

                // The filename resource is formatted with the assembly build number, the current
                // local time and the machine name.
                dlg.FileName = string.Format(Resources.ClientLogs_Filename,
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build,
                    DateTime.Now.ToString("yyyy-MM-dd HH-mm"), Environment.MachineName);
                var result = dlg.ShowDialog();
                if (result == true)
                {
                    string newFilePath = dlg.FileName;
                    string compressDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PDXpert\Logs\";
                    System.IO.DirectoryInfo directorySelected = new System.IO.DirectoryInfo(compressDirectory);
                    // ZipFile.CreateFromDirectory throws if the target exists, so a file the user
                    // chose to overwrite is deleted first.
                    if (System.IO.File.Exists(newFilePath))
                        System.IO.File.Delete(newFilePath);
                    System.IO.Compression.ZipFile.CreateFromDirectory(compressDirectory, newFilePath);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in the window's message line.
                Message = ex.Message;
                log.Error(ex);
            }
        }
    }
}
