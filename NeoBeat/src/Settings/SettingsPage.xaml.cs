/*
 * Gives the settings screen its login/logout toggle and its database backup and restore, where the
 * backup is an encrypted file. The constructor wires row taps to handlers, sets the icon glyphs
 * and binds a SettingsPageViewModel whose IsBackingUpDb and IsRestoringDb flags drive the progress
 * indicators. Backup and restore each check storage permission, ask for a password in a popup and
 * hand the work to DatabaseBackupHelper, passing this page as the callback. Results come back
 * through OnPasswordCorrect, OnPasswordIncorrect, OnError and the IsBackingUp/IsRestoring setters,
 * which clear those flags and show a message popup. Episode upload is started whenever the page
 * appears and after each login or logout.
 */
using NeoBeat.AppResources;
using Zalrevel.BLE;
using NeoBeat.DependencyServices;
using NeoBeat.Models;
using NeoBeat.Models.Db;
using NeoBeat.Settings.User;
using NeoBeat.Util;
using NeoBeat.ViewComponents;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using static Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition;

namespace NeoBeat.Settings
{
    public partial class SettingsPage : ContentPage, IDecryptionSuccessCallback
    {
        /// <summary>
        /// Bound as BindingContext; its flags and login state are the only page state the handlers
        /// change.
        /// </summary>
        private readonly SettingsPageViewModel _viewModel;
        private readonly B2CUserProvider _userProvider;

        public SettingsPage()
        {
            // Must run first, because the named XAML elements used below are only assigned by
            // InitializeComponent.
            InitializeComponent();
            _userProvider = DependencyService.Get<B2CUserProvider>();
            NavigationPage.SetHasNavigationBar(this, false);

            LoginSection.OnClick += LoginClicked;
            BackUpRow.OnClick += HandleBackupDbClicked;
            RestoreRow.OnClick += HandleRestoreDbClicked;

            SetIconLabel(UserIcon, Zalrevel.NeoBeat.Forms.Icon.User);
            SetIconLabel(BackingUpArrowIcon, Zalrevel.NeoBeat.Forms.Icon.ArrowRightRegular);
            SetIconLabel(BackingUpPhoneIcon, Zalrevel.NeoBeat.Forms.Icon.Phone);
            SetIconLabel(RestoringArrowIcon, Zalrevel.NeoBeat.Forms.Icon.ArrowLeftRegular);
            SetIconLabel(RestoringPhoneIcon, Zalrevel.NeoBeat.Forms.Icon.Phone);

            _viewModel = new SettingsPageViewModel();
            BindingContext = _viewModel;

            // Places the shared bottom menu in column 0, row 2 of the page grid, with Settings as
            // the current item.
            ContentGrid.Children.Add(new BottomMenu(BottomMenu.MenuItem.Settings), 0, 2);
        }

        /// <summary>
        /// Renders an icon as a single font glyph: the symbol becomes the label text and the icon's
        /// font supplies its shape.
        /// </summary>
        void SetIconLabel(Label label, Zalrevel.NeoBeat.Forms.Icon icon)
        {
            label.Text = icon.Symbol.ToString();
            label.FontFamily = icon.FontName;
        }

        /// <summary>
        /// Toggles login: a present user is logged out, otherwise the login flow runs. As an async
        /// void handler it catches everything, so a failure is logged under "LGN01" rather than
        /// raised on the synchronization context.
        /// </summary>
        private async void LoginClicked(object sender, System.EventArgs args)
        {
            try
            {
                if (await App.GetLoggedInUserAsync() != null)
                {
                    await _userProvider.LogoutAsync();
                }
                else
                {
                    await _userProvider.GetAuthenticationResultOrLoginAsync();
                    await App.GetLoggedInUserAsync();
                }

                SetupLoginLogout();
                App.StartEpisodeUploadIfLoggedIn();
            }
            catch (System.Exception ex)
            {
                Log.Error("Login or logout failed", ex, "LGN01", null);
            }
        }

        /// <summary>
        /// Asks the provider again instead of trusting which branch ran, and updates the view model
        /// on the main thread because it drives bound UI.
        /// </summary>
        private void SetupLoginLogout()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var isUserLoggedIn = await _userProvider.IsUserLoggedIn();
                _viewModel.UpdateLoginLogout(isUserLoggedIn);
            });
        }

        private async void HandleBackupDbClicked(object sender, System.EventArgs e)
        {
            // An empty database stops here with an error popup, before any permission request or
            // password prompt.
            if (await EpisodeDatabaseProvider.Database.IsEmptyAsync())
            {
                OnError(Localization.Error, Localization.DatabaseEmptyErrorMessage);
                return;
            }

            var permissionService = DependencyService.Get<IPermissionHelper>();
            // A denied permission ends the handler silently.
            if (!(await permissionService.CheckStoragePermissionAsync()))
            {
                return;
            }

            var passwordInputBox = new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition(
                Localization.SetDatabasePasswordTitle,
                Localization.SetDatabasePasswordMessage,
                Localization.Backup,
                Localization.Cancel,
                true,
                false,
                null,
                false,
                4);

            passwordInputBox.PopupClosed += async (s, eventArgs) =>
            {
                // The pressed button is matched by its localized text, so cancelling or closing
                // the popup does nothing.
                if (eventArgs.Button.Equals(Localization.Backup))
                {
                    var password = eventArgs.Text.Trim();

                    // The password is trimmed first, so "  abc " becomes "abc" (length 3) and the
                    // backup is silently skipped.
                    if (!password.Equals("") && password.Length >= 4)
                    {
                        var databaseBackupHelper = new DatabaseBackupHelper();

                        // This page is passed so the helper can report progress and errors back
                        // through its public methods.
                        await databaseBackupHelper.BackupDatabaseAsync(password, this);
                    }
                }
            };

            passwordInputBox.Show();
        }

        private async void HandleRestoreDbClicked(object sender, System.EventArgs e)
        {
            var permissionService = DependencyService.Get<IPermissionHelper>();
            if (!(await permissionService.CheckStoragePermissionAsync()))
            {
                return;
            }

            try
            {
                var filePath = await DependencyService.Get<IDocumentProvider>().PickDocument();
                // A null path means no document was picked; the restore flag is cleared before
                // returning.
                if (filePath == null)
                {
                    IsRestoring(false);
                    return;
                }

                // The picked path is resolved to a real file path, and only files with the AES
                // backup extension are accepted.
                var basePath = DependencyService.Get<IExternalUriProvider>().getRealPath(filePath);
                if (!basePath.EndsWith(AESFileCryptographyHelper.AesFileExtension))
                {
                    OnError(Localization.Error, Localization.WrongFileFormatErrorMessag);
                    IsRestoring(false);
                    return;
                }

                var passwordInputBox = new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition(
                    Localization.UnlockDatabase,
                    "",
                    Localization.Unlock,
                    Localization.Cancel,
                    true,
                    false);

                passwordInputBox.PopupClosed += async (s, eventArgs) =>
                {
                    if (eventArgs.Button.Equals(Localization.Unlock))
                    {
                        var password = eventArgs.Text.Trim();

                        // A blank password after trimming clears the spinner without a restore
                        // attempt.
                        if (!password.Equals(""))
                        {
                            var databaseBackupHelper = new DatabaseBackupHelper();

                            await databaseBackupHelper.RestoreDatabaseAsync(password, basePath, this);
                        }
                        else
                        {
                            IsRestoring(false);
                        }
                    }
                    else
                    {
                        IsRestoring(false);
                    }
                };

                passwordInputBox.Show();
                // The spinner is switched on only after the password popup is shown. Every exit
                // must switch it off again: cancel does this in the else branch, and the helper
                // does it through OnPasswordCorrect, OnPasswordIncorrect or OnError.
                IsRestoring(true);
            }
            catch
            {
                // Any exception before the popup is shown ends here; OnError also clears both
                // progress flags.
                OnError(Localization.Error, Localization.DatabaseErrorMessage);
            }
        }

        /// <summary>
        /// Clears the restore spinner, then shows a message popup with only an OK button.
        /// </summary>
        public void OnPasswordCorrect()
        {
            IsRestoring(false);

            new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition(
                Localization.DatabaseRestoredMessage,
                "",
                Localization.Ok,
                "",
                false,
                true).Show();
        }

        /// <summary>
        /// Same as OnPasswordCorrect, but reports that the restore failed.
        /// </summary>
        public void OnPasswordIncorrect()
        {
            IsRestoring(false);

            new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition(
                Localization.DatabaseRestoredFailedMessage,
                "",
                Localization.Ok,
                "",
                false,
                true).Show();
        }

        /// <summary>
        /// Resets both flags, so it serves as the common failure exit for backup and restore alike.
        /// </summary>
        public void OnError(string title, string message = "")
        {
            IsBackingUp(false);
            IsRestoring(false);

            new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxDefinition(
                title,
                message,
                Localization.Ok,
                "",
                false,
                true).Show();
        }

        public void IsBackingUp(bool backingUp)
        {
            _viewModel.IsBackingUpDb = backingUp;
        }

        public void IsRestoring(bool restoring)
        {
            _viewModel.IsRestoringDb = restoring;
        }

        /// <summary>
        /// Runs on every appearance, so returning to this page retries the episode upload if a user
        /// is logged in.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            App.StartEpisodeUploadIfLoggedIn();
        }
    }
}
