/*
 * Collects a user name and password for one Product, keeps the submit button enabled only while
 * both boxes hold text, and hands the entered values to subscribers on a click or the Return key.
 * LoadUser must be called to reset the boxes and fill the title and header from the product's
 * name. The back, help and credentials callbacks are kept as delegate lists that callers manage
 * through Add/Remove method pairs. SetBusy locks the form under an overlay while work runs.
 */
using System;
using System.Windows;

namespace App.Login
{
    internal sealed partial class LoginWindow : BaseWindow
    {
        /// <summary>
        /// Subscribers get the sender plus the raw text of both boxes, read at the moment of
        /// submission.
        /// </summary>
        internal delegate void CredentialsHandler(object sender, string userName, string password);
        private EventHandler _backRequested;
        private EventHandler _helpRequested;
        /// <summary>
        /// Stays null until a handler is added, which is why TrySubmit checks for null before
        /// invoking.
        /// </summary>
        private CredentialsHandler _credentialsSubmitted;
        private Product _product;

        public LoginWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing both boxes and then recomputing the button state leaves the button disabled, so
        /// entries from a previous user cannot be submitted.
        /// </summary>
        public void LoadUser(Product product)
        {
            _product = product;
            UserNameBox.Text = null;
            PasswordBox.Text = null;
            UpdateSubmitButtonState();
            if (_product != null)
            {
                // Both format strings get the product name as argument 0; a null product clears
                // the title and header instead.
                Title = string.Format(SettingsStrings.GetLocalizedText03(), _product.Name);
                HeaderText.Text = string.Format(SettingsStrings.GetLocalizedText02(), _product.Name);
            }
            else
            {
                Title = null;
                HeaderText.Text = null;
            }
        }
        public Product GetCurrentUser() => _product;

        /// <summary>
        /// Reports only the ring's state, so it matches the form's lock only while busy state is
        /// changed through SetBusy.
        /// </summary>
        internal bool IsBusy() =>
            BusyRing.IsActive;
        internal void SetBusy(bool busy)
        {
            if (busy)
            {
                RootGrid.IsEnabled = false;
                BusyOverlay.Visibility = Visibility.Visible;
                BusyRing.IsActive = true;
            }
            else
            {
                RootGrid.IsEnabled = true;
                BusyOverlay.Visibility = Visibility.Collapsed;
                BusyRing.IsActive = false;
            }
        }

        internal string GetUserName() =>
            UserNameBox.Text;

        internal void SetUserName(string userName)
        {
            UserNameBox.Text = userName;
            UpdateSubmitButtonState();
        }

        internal string GetPassword() =>
            PasswordBox.Text;

        internal void SetPassword(string password)
        {
            PasswordBox.Text = password;
            UpdateSubmitButtonState();
        }

        /// <summary>
        /// For example, user name "a" with an empty password disables the button, and both
        /// non-empty enables it; text that is only whitespace still counts as filled.
        /// </summary>
        private void UpdateSubmitButtonState()
        {
            SubmitButton.IsEnabled =
                !string.IsNullOrEmpty(UserNameBox.Text) &&
                !string.IsNullOrEmpty(PasswordBox.Text);
        }

        /// <summary>
        /// Checking the button state applies the same rule to programmatic calls as to clicks.
        /// </summary>
        internal void TrySubmit()
        {
            if (SubmitButton.IsEnabled && _credentialsSubmitted != null)
            {
                _credentialsSubmitted(this, UserNameBox.Text, PasswordBox.Text);
            }
        }

        private void SubmitButtonClick(object sender, RoutedEventArgs e)
        {
            TrySubmit();
        }

        private void TextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSubmitButtonState();
        }

        private void TextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return && SubmitButton.IsEnabled)
            {
                TrySubmit();
            }
        }

        private void BackButtonClick(object sender, RoutedEventArgs e)
        {
            if (_backRequested != null)
                _backRequested(this, EventArgs.Empty);
        }

        private void HelpButtonClick(object sender, RoutedEventArgs e)
        {
            if (_helpRequested != null)
            {
                _helpRequested(this, EventArgs.Empty);
            }
        }

        public void AddCredentialsSubmitted(CredentialsHandler eventHandler)
        {
            // Delegate.Combine appends to the list; Delegate.Remove drops the last matching entry
            // and leaves the list unchanged if the handler is absent.
            _credentialsSubmitted = (CredentialsHandler)Delegate.Combine(_credentialsSubmitted, eventHandler);
        }

        public void RemoveCredentialsSubmitted(CredentialsHandler eventHandler)
        {
            _credentialsSubmitted = (CredentialsHandler)Delegate.Remove(_credentialsSubmitted, eventHandler);
        }

        public void AddBackRequested(EventHandler eventHandler)
        {
            _backRequested = (EventHandler)Delegate.Combine(_backRequested, eventHandler);
        }

        public void RemoveBackRequested(EventHandler eventHandler)
        {
            _backRequested = (EventHandler)Delegate.Remove(_backRequested, eventHandler);
        }

        public void AddHelpRequested(EventHandler eventHandler)
        {
            _helpRequested = (EventHandler)Delegate.Combine(_helpRequested, eventHandler);
        }

        public void RemoveHelpRequested(EventHandler eventHandler)
        {
            _helpRequested = (EventHandler)Delegate.Remove(_helpRequested, eventHandler);
        }
    }
}
