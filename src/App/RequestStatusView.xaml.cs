/*
 * Shows the file name and state of one ConfigFile request and lets the user act on it through
 * bubbling Retry, Ignore and ShowDetails routed events. The Request dependency property's change
 * callback moves the Loaded subscription from the old request to the new one. The control's own
 * Loaded and Unloaded handlers add and drop that subscription as the view enters and leaves the
 * screen. Each notification, and each load, runs ProgressPropertyChanged, which sets the label and
 * chooses which of the retry button, ignore button and progress ring is visible. The more-info
 * button opens a dialog whose answer picks the event to raise.
 */
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class RequestStatusView : UserControl
    {
        /// <summary>
        /// Its change callback, ProgressRequestChanged, keeps the view subscribed to whichever
        /// request is currently set.
        /// </summary>
        public static DependencyProperty RequestProperty = DependencyProperty.Register("Request", typeof(ConfigFile), typeof(RequestStatusView), new FrameworkPropertyMetadata(ProgressRequestChanged));

        /// <summary>
        /// These events bubble, so an ancestor such as a containing list can handle them for every
        /// view in one place.
        /// </summary>
        public static readonly RoutedEvent RetryEvent = EventManager.RegisterRoutedEvent("Retry", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RequestStatusView));
        public event RoutedEventHandler Retry
        {
            add { AddHandler(RetryEvent, value); }
            remove { RemoveHandler(RetryEvent, value); }
        }

        public static readonly RoutedEvent IgnoreEvent = EventManager.RegisterRoutedEvent("Ignore", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RequestStatusView));
        public event RoutedEventHandler Ignore
        {
            add { AddHandler(IgnoreEvent, value); }
            remove { RemoveHandler(IgnoreEvent, value); }
        }

        public static readonly RoutedEvent ShowDetailsEvent = EventManager.RegisterRoutedEvent("ShowDetails", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RequestStatusView));
        public event RoutedEventHandler ShowDetails
        {
            add { AddHandler(ShowDetailsEvent, value); }
            remove { RemoveHandler(ShowDetailsEvent, value); }
        }

        public RequestStatusView()
        {
            InitializeComponent();
        }

        public ConfigFile Request
        {
            get
            {
                try
                {
                    // GetValue throws InvalidOperationException when called from a thread other
                    // than the one that owns the control; the catch turns that into null.
                    return (ConfigFile)GetValue(RequestProperty);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
            set { SetValue(RequestProperty, value); }
        }

        /// <summary>
        /// Drops the subscription if Request can still be read when the view is finalized.
        /// </summary>
        ~RequestStatusView()
        {
            if (Request != null)
            {
                Request.Loaded -= ProgressPropertyChanged;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (Request != null)
            {
                // Removing first keeps exactly one subscription, even when the property callback
                // has already added one or the view is loaded more than once; removing an absent
                // handler does nothing.
                Request.Loaded -= ProgressPropertyChanged;
                Request.Loaded += ProgressPropertyChanged;
            }
            // Refreshes at once, since the state may have changed while the view was not
            // listening; with no request set, this clears the display.
            ProgressPropertyChanged(Request, EventArgs.Empty);
        }

        /// <summary>
        /// A view taken off the screen stops listening, so its request does not keep it alive;
        /// Loaded listens again when it comes back.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Request != null)
            {
                Request.Loaded -= ProgressPropertyChanged;
            }
        }

        /// <summary>
        /// Each EntryState case shows at most one of retry, ignore or the progress ring. A state
        /// not listed here leaves the visibilities unchanged.
        /// </summary>
        private void ProgressPropertyChanged(object sender, EventArgs e)
        {
            // Read once so every step below works on the same request.
            var request = Request;
            if (request != null)
            {
                messageLabel.Content = request.GetFileName();

                switch (request.GetStatus())
                {
                    case EntryState.Finished:
                        retryButton.Visibility = Visibility.Collapsed;
                        ignoreButton.Visibility = Visibility.Collapsed;
                        progressRing.Visibility = Visibility.Collapsed;
                        break;
                    case EntryState.None:
                        retryButton.Visibility = Visibility.Collapsed;
                        ignoreButton.Visibility = Visibility.Visible;
                        progressRing.Visibility = Visibility.Collapsed;
                        break;
                    case EntryState.Searching:
                        retryButton.Visibility = Visibility.Collapsed;
                        ignoreButton.Visibility = Visibility.Collapsed;
                        progressRing.Visibility = Visibility.Visible;
                        break;
                    case EntryState.Failed:
                        retryButton.Visibility = Visibility.Visible;
                        ignoreButton.Visibility = Visibility.Collapsed;
                        progressRing.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            else
            {
                // With no request, the label is emptied and both buttons are hidden.
                messageLabel.Content = string.Empty;
                retryButton.Visibility = Visibility.Collapsed;
                ignoreButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs on every change of Request, including the first set from null, which only
        /// subscribes, and clearing to null, which only unsubscribes.
        /// </summary>
        private static void ProgressRequestChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = (RequestStatusView)sender;
            if (e.OldValue != null)
            {
                ((ConfigFile)e.OldValue).Loaded -= control.ProgressPropertyChanged;
            }
            if (e.NewValue != null)
            {
                ((ConfigFile)e.NewValue).Loaded += control.ProgressPropertyChanged;
            }
        }

        async private void ButtonMoreInfoClick(object sender, RoutedEventArgs e)
        {
            var metroDialogSettings = new MetroDialogSettings
            {
                AffirmativeButtonText = AppStrings.Yes,
                NegativeButtonText = AppStrings.No
            };

            var dialogStyle = MessageDialogStyle.AffirmativeAndNegative;
            // The auxiliary button is offered only for requests that can be removed; otherwise the
            // dialog has just the Yes and No buttons.
            if (Request.CanRemove())
            {
                metroDialogSettings.FirstAuxiliaryButtonText = AppStrings.RemoveWebService;

                dialogStyle = MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;
            }

            var message = string.Empty;
            // Picks the failure message from the request's parser. ServiceA and ServiceB share one
            // format string, each filled with a name looked up in the resource strings, and any
            // other value gets the generic message.
            switch (Request.GetParser())
            {
                case ConfirmResult.GoogleV2:
                    message = AppStrings.GoogleTranslateFailed;
                    break;
                case ConfirmResult.Yandex:
                    message = AppStrings.YandexTranslateFailed;
                    break;
                case ConfirmResult.Bing:
                    message = AppStrings.BingTranslateFailed;
                    break;
                case ConfirmResult.Local:
                    message = AppStrings.LocalFailed;
                    break;
                case ConfirmResult.ServiceA:
                    message = string.Format(AppStrings.ServiceFailedFormat, ResourceStrings.Get(-342226148));
                    break;
                case ConfirmResult.ServiceB:
                    message = string.Format(AppStrings.ServiceFailedFormat, ResourceStrings.Get(-342226176));
                    break;
                default:
                    message = AppStrings.AutoTranslateFailed;
                    break;
            }

            var result = await DialogManager.ShowMessageAsync(Application.Current.MainWindow as MainWindow2, string.Empty, message, dialogStyle, metroDialogSettings);
            // Choosing No, the negative button, raises Retry, and the auxiliary button raises
            // Ignore; Yes or any other result raises nothing.
            switch (result)
            {
                case MessageDialogResult.Negative:
                    {
                        RaiseEvent(new RoutedEventArgs(RetryEvent, this));
                        break;
                    }
                case MessageDialogResult.FirstAuxiliary:
                    {
                        RaiseEvent(new RoutedEventArgs(IgnoreEvent, this));
                        break;
                    }
            }
        }

        private void ButtonShowDetailsClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ShowDetailsEvent, this));
        }
    }
}
