using System.Windows.Input;
using NeoBeat.Settings.Style;
using Xamarin.Forms;

namespace NeoBeat.Settings
{
    /// <summary>
    /// Binding context of SettingsPage: the login row, the backup and restore busy flags and the
    /// hidden developer switch.
    /// </summary>
    public class SettingsPageViewModel : BindableObject
    {
        private const int TapsToShowExtraSettings = 5;
        private int _titleTaps = 1;
        private bool _showExtraSettings;
        private string _loginPrompt;
        private string _userName;
        private Color _logInOutColor;
        private bool _isBackingUpDb;
        private bool _isRestoringDb;

        public SettingsPageViewModel()
        {
            // The title counts taps as the config page's icon does: the fifth tap reveals the
            // developer switch.
            TitleTappedCommand = new Command(() =>
            {
                if (_titleTaps == TapsToShowExtraSettings)
                {
                    ShowExtraSettings = true;
                    _titleTaps = 1;
                }

                _titleTaps++;
            });

            UpdateLoginLogout(App.LoggedInUser != null);
        }

        public ICommand TitleTappedCommand { get; }

        public bool ShowExtraSettings
        {
            get => _showExtraSettings;
            private set { _showExtraSettings = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Stored in the app settings; it takes effect after a restart.
        /// </summary>
        public bool IsInDebugMode
        {
            get => App.Settings?.IsInDebugMode ?? false;
            set
            {
                if (App.Settings == null || App.Settings.IsInDebugMode == value)
                    return;
                App.Settings.IsInDebugMode = value;
                OnPropertyChanged();
            }
        }

        public string LoginPrompt
        {
            get => _loginPrompt;
            private set { _loginPrompt = value; OnPropertyChanged(); }
        }

        public string UserName
        {
            get => _userName;
            private set
            {
                _userName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasUserName));
            }
        }

        public bool HasUserName => !string.IsNullOrEmpty(UserName);

        public Color LogInOutColor
        {
            get => _logInOutColor;
            private set { _logInOutColor = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// No localized login texts exist, so the row reads "Log in", or "Log out" followed by the
        /// signed-in user's name.
        /// </summary>
        public void UpdateLoginLogout(bool isUserLoggedIn)
        {
            LoginPrompt = isUserLoggedIn ? "Log out" : "Log in";
            UserName = isUserLoggedIn ? App.LoggedInUser?.UserName : null;
            LogInOutColor = isUserLoggedIn ? SettingsPageStyle.NeoBeatBlue : SettingsPageStyle.LightGrayText;
        }

        public bool IsBackingUpDb
        {
            get => _isBackingUpDb;
            set
            {
                _isBackingUpDb = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsNotBackingUp));
            }
        }

        public bool IsNotBackingUp => !IsBackingUpDb;

        public bool IsRestoringDb
        {
            get => _isRestoringDb;
            set
            {
                _isRestoringDb = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsNotRestoringUp));
            }
        }

        public bool IsNotRestoringUp => !IsRestoringDb;
    }
}
