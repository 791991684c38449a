namespace App.Login {
    internal sealed partial class GetProVersionWindow : BaseWindow {
        private System.EventHandler cancelledHandler;
        private System.EventHandler retryHandler;
        private System.EventHandler skipHandler;
        private System.EventHandler dismissHandler;
        private Product currentItem;
        
        public GetProVersionWindow() {
            this.InitializeComponent();
        }

        public void AddCancelled(System.EventHandler handler) {
            System.EventHandler current = this.cancelledHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.cancelledHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void RemoveCancelled(System.EventHandler handler) {
            System.EventHandler current = this.cancelledHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.cancelledHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void AddRetry(System.EventHandler handler) {
            System.EventHandler current = this.retryHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.retryHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void RemoveRetry(System.EventHandler handler) {
            System.EventHandler current = this.retryHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.retryHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void AddSkip(System.EventHandler handler) {
            System.EventHandler current = this.skipHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.skipHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void RemoveSkip(System.EventHandler handler) {
            System.EventHandler current = this.skipHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.skipHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void AddDismiss(System.EventHandler handler) {
            System.EventHandler current = this.dismissHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.dismissHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        public void RemoveDismiss(System.EventHandler handler) {
            System.EventHandler current = this.dismissHandler;
            System.EventHandler previous;
            do {
                previous = current;
                System.EventHandler updated = (System.EventHandler) System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.dismissHandler, updated, previous);
            } while ((object) current != (object) previous);
        }

        internal bool IsBusy() {
            return this.progressRing.IsActive;
        }

        internal void SetBusy(bool busy) {
            if(busy) {
                this.progressRing.IsActive = true;
                this.progressRing.Visibility = System.Windows.Visibility.Visible;
                this.contentGrid.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            this.progressRing.IsActive = false;
            this.progressRing.Visibility = System.Windows.Visibility.Collapsed;
            this.contentGrid.Visibility = System.Windows.Visibility.Visible;
        }

        internal Product GetCurrentItem() {
            return this.currentItem;
        }

        internal void ShowItem(Product item) {
            this.currentItem = item;
            this.titleText.Inlines.Clear();
            global::Measure measure = null;
            if(this.currentItem != null) {
                base.Title = this.currentItem.Name;
                this.nameLabel.Content = this.currentItem.Name;
                string title = string.Format(SettingsStrings.GetLocalizedText21(), this.currentItem.Name);
                this.titleText.Text = title;
                this.descriptionText.Text = this.currentItem.GetPurchaseUrl();
                if(!string.IsNullOrEmpty(this.currentItem.GetTag())) {
                    this.pathLabel.Content = string.Format(SettingsStrings.GetLocalizedText22(), this.currentItem.GetTag());
                }
                else {
                    this.pathLabel.Content = null;
                }
                if(this.currentItem.Image != null) {
                    this.itemImage.Source = this.currentItem.Image;
                }
                else {
                    this.itemImage.Source = null;
                }
                if(this.currentItem.IsTrialActive()) {
                    int daysLeft = this.currentItem.GetTrialDaysLeft();
                    this.countLabel.Content = string.Format(SettingsStrings.GetLocalizedText08(), daysLeft);
                    this.progressBar.Value = (double) (100 * this.currentItem.GetTrialDaysLeft() / this.currentItem.GetTrialDays());
                    this.UpdateTrialRow(true, daysLeft <= 0);
                }
                else {
                    this.UpdateTrialRow(false, false);
                }
                measure = this.currentItem.GetPriceForRegion();
            }
            else {
                base.Title = null;
                this.titleText.Text = null;
                this.descriptionText.Text = null;
                this.nameLabel.Content = null;
                this.pathLabel.Content = null;
                this.itemImage.Source = null;
                this.countLabel.Content = string.Empty;
                this.progressBar.Value = 0.0;
                this.UpdateTrialRow(false, false);
            }
            if(measure != null) {
                this.detailsPanel.Visibility = System.Windows.Visibility.Visible;
                if(measure.GetMinimum() > 0.0) {
                    this.transferCaptionLabel.Content = SettingsStrings.GetLocalizedText17();
                    this.transferValueText.Text = global::Measure.FormatValue(measure.GetMinimum(), measure.GetUnit());
                    this.sizePanel.Visibility = System.Windows.Visibility.Visible;
                    this.sizeCaptionLabel.Content = SettingsStrings.GetLocalizedText19();
                    this.sizeValueText.Text = global::Measure.FormatValue(measure.GetMaximum(), measure.GetUnit());
                }
                else {
                    this.transferCaptionLabel.Content = SettingsStrings.GetLocalizedText16();
                    this.transferValueText.Text = global::Measure.FormatValue(measure.GetMaximum(), measure.GetUnit());
                    this.sizePanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                if(measure.GetPercentage() > 0.0) {
                    this.timeRemainingLabel.Visibility = System.Windows.Visibility.Visible;
                    this.timeRemainingLabel.Content = string.Format(SettingsStrings.GetLocalizedText18(), (measure.GetPercentage().ToString(StringResolver.Resolve(1282398991)) + StringResolver.Resolve(1282392086)));
                }
                else {
                    this.timeRemainingLabel.Visibility = System.Windows.Visibility.Collapsed;
                }
                return;
            }
            this.detailsPanel.Visibility = System.Windows.Visibility.Hidden;
        }

        private void UpdateTrialRow(bool showTrial, bool expired) {
            this.SetCancelVisible(showTrial & expired);
            if(showTrial) {
                this.progressRow.MaxHeight = double.PositiveInfinity;
                return;
            }
            this.progressRow.MaxHeight = 0.0034;
        }

        private void SetCancelVisible(bool visible) {
            if(visible) {
                this.cancelButton.Visibility = System.Windows.Visibility.Visible;
                this.retryButton.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            this.cancelButton.Visibility = System.Windows.Visibility.Collapsed;
            this.retryButton.Visibility = System.Windows.Visibility.Visible;
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
            if(this.cancelledHandler != null) {
                this.cancelledHandler(this, System.EventArgs.Empty);
            }
        }

        private void OnRetryClick(object sender, System.Windows.RoutedEventArgs e) {
            if(this.retryHandler != null) {
                this.retryHandler(this, System.EventArgs.Empty);
            }
        }

        private void OnSkipClick(object sender, System.Windows.RoutedEventArgs e) {
            if(this.skipHandler != null) {
                this.skipHandler(this, System.EventArgs.Empty);
            }
        }

        private void OnDismissClick(object sender, System.Windows.RoutedEventArgs e) {
            if(this.dismissHandler != null) {
                this.dismissHandler(this, System.EventArgs.Empty);
            }
        }
    }
}
