using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MahApps.Metro.Controls;

namespace App
{
	internal sealed class ItemDetailWindow : BaseWindow, System.Windows.Markup.IComponentConnector
	{
		private EventHandler primaryClicked;

		private EventHandler secondaryClicked;

		private EventHandler tertiaryClicked;

		private EventHandler quaternaryClicked;

		private Product item;

		internal MahApps.Metro.Controls.ProgressRing LoadingRing;

		internal System.Windows.Controls.Grid ContentGrid;

		internal System.Windows.Controls.RowDefinition DetailsRow;

		internal System.Windows.Controls.TextBlock TitleText;

		internal System.Windows.Controls.TextBlock SubtitleText;

		internal System.Windows.Controls.Label CountLabel;

		internal MahApps.Metro.Controls.MetroProgressBar ProgressBar;

		internal System.Windows.Controls.Image CoverImage;

		internal System.Windows.Controls.Label NameLabel;

		internal System.Windows.Controls.Label AuthorLabel;

		internal System.Windows.Controls.StackPanel InfoPanel;

		internal System.Windows.Controls.StackPanel DiscountPanel;

		internal System.Windows.Controls.Label OriginalPriceLabel;

		internal System.Windows.Controls.TextBlock OriginalPriceText;

		internal System.Windows.Controls.Label PriceLabel;

		internal System.Windows.Controls.TextBlock PriceText;

		internal System.Windows.Controls.Label StockLabel;

		internal System.Windows.Controls.Button PrimaryButton;

		internal System.Windows.Controls.Button SecondaryButton;

		private bool contentLoaded;

		public ItemDetailWindow()
		{
			this.InitializeComponent();
		}

		public void AddPrimaryClicked(EventHandler handler)
		{
			EventHandler current = this.primaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.primaryClicked, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void RemovePrimaryClicked(EventHandler handler)
		{
			EventHandler current = this.primaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler remaining = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.primaryClicked, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void AddSecondaryClicked(EventHandler handler)
		{
			EventHandler current = this.secondaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.secondaryClicked, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void RemoveSecondaryClicked(EventHandler handler)
		{
			EventHandler current = this.secondaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler remaining = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.secondaryClicked, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void AddTertiaryClicked(EventHandler handler)
		{
			EventHandler current = this.tertiaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.tertiaryClicked, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void RemoveTertiaryClicked(EventHandler handler)
		{
			EventHandler current = this.tertiaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler remaining = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.tertiaryClicked, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void AddQuaternaryClicked(EventHandler handler)
		{
			EventHandler current = this.quaternaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.quaternaryClicked, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void RemoveQuaternaryClicked(EventHandler handler)
		{
			EventHandler current = this.quaternaryClicked;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler remaining = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.quaternaryClicked, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		internal bool IsLoading()
		{
			return this.LoadingRing.IsActive;
		}

		internal void SetLoading(bool loading)
		{
			if (loading)
			{
				this.LoadingRing.IsActive = true;
				this.LoadingRing.Visibility = Visibility.Visible;
				this.ContentGrid.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.LoadingRing.IsActive = false;
				this.LoadingRing.Visibility = Visibility.Collapsed;
				this.ContentGrid.Visibility = Visibility.Visible;
			}
		}

		internal Product GetItem()
		{
			return this.item;
		}

		internal void SetItem(Product value)
		{
			this.item = value;
			this.TitleText.Inlines.Clear();
			global::Measure priceInfo = null;
			if (this.item != null)
			{
				base.Title = this.item.Name;
				this.NameLabel.Content = this.item.Name;
				string titleText = string.Format(LocalizedResources.GetResourceText21(), this.item.Name);
				this.TitleText.Text = titleText;
				this.SubtitleText.Text = this.item.GetPurchaseUrl();
				if (!string.IsNullOrEmpty(this.item.GetTag()))
				{
					this.AuthorLabel.Content = string.Format(LocalizedResources.GetResourceText22(), this.item.GetTag());
				}
				else
				{
					this.AuthorLabel.Content = null;
				}
				if (this.item.Image != null)
				{
					this.CoverImage.Source = this.item.Image;
				}
				else
				{
					this.CoverImage.Source = null;
				}
				if (this.item.IsTrialActive())
				{
					int count = this.item.GetTrialDaysLeft();
					this.CountLabel.Content = string.Format(LocalizedResources.GetResourceText08(), count);
					this.ProgressBar.Value = (double)(100 * this.item.GetTrialDaysLeft() / this.item.GetTrialDays());
					this.UpdateStockDisplay(true, count <= 0);
				}
				else
				{
					this.UpdateStockDisplay(false, false);
				}
				priceInfo = this.item.GetPriceForRegion();
			}
			else
			{
				base.Title = null;
				this.TitleText.Text = null;
				this.SubtitleText.Text = null;
				this.NameLabel.Content = null;
				this.AuthorLabel.Content = null;
				this.CoverImage.Source = null;
				this.CountLabel.Content = string.Empty;
				this.ProgressBar.Value = 0.0;
				this.UpdateStockDisplay(false, false);
			}
			if (priceInfo != null)
			{
				this.InfoPanel.Visibility = Visibility.Visible;
				if (priceInfo.GetMinimum() > 0.0)
				{
					this.PriceLabel.Content = LocalizedResources.GetResourceText17();
					this.PriceText.Text = global::Measure.FormatValue(priceInfo.GetMinimum(), priceInfo.GetUnit());
					this.DiscountPanel.Visibility = Visibility.Visible;
					this.OriginalPriceLabel.Content = LocalizedResources.GetResourceText19();
					this.OriginalPriceText.Text = global::Measure.FormatValue(priceInfo.GetMaximum(), priceInfo.GetUnit());
				}
				else
				{
					this.PriceLabel.Content = LocalizedResources.GetResourceText16();
					this.PriceText.Text = global::Measure.FormatValue(priceInfo.GetMaximum(), priceInfo.GetUnit());
					this.DiscountPanel.Visibility = Visibility.Collapsed;
				}
				if (priceInfo.GetPercentage() > 0.0)
				{
					this.StockLabel.Visibility = Visibility.Visible;
					this.StockLabel.Content = string.Format(LocalizedResources.GetResourceText18(), priceInfo.GetPercentage().ToString(ResourceStrings.Get(-342220210)) + ResourceStrings.Get(-342214313));
				}
				else
				{
					this.StockLabel.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				this.InfoPanel.Visibility = Visibility.Hidden;
			}
		}

		private void UpdateStockDisplay(bool showStock, bool soldOut)
		{
			this.ShowPrimaryButton(showStock && soldOut);
			if (showStock)
			{
				this.DetailsRow.MaxHeight = double.PositiveInfinity;
			}
			else
			{
				this.DetailsRow.MaxHeight = 0.0034;
			}
		}

		private void ShowPrimaryButton(bool show)
		{
			if (show)
			{
				this.PrimaryButton.Visibility = Visibility.Visible;
				this.SecondaryButton.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.PrimaryButton.Visibility = Visibility.Collapsed;
				this.SecondaryButton.Visibility = Visibility.Visible;
			}
		}

		private void OnTertiaryButtonClick(object sender, RoutedEventArgs e)
		{
			if (this.tertiaryClicked != null)
			{
				this.tertiaryClicked(this, EventArgs.Empty);
			}
		}

		private void OnQuaternaryButtonClick(object sender, RoutedEventArgs e)
		{
			if (this.quaternaryClicked != null)
			{
				this.quaternaryClicked(this, EventArgs.Empty);
			}
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (this.contentLoaded)
			{
				return;
			}
			this.contentLoaded = true;
			Uri resourceLocator = new Uri(ResourceStrings.Get(-342214321), UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		internal Delegate CreateHandler(Type delegateType, string handler)
		{
			return Delegate.CreateDelegate(delegateType, this, handler);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
				case 1:
					this.LoadingRing = (MahApps.Metro.Controls.ProgressRing)target;
					return;
				case 2:
					this.ContentGrid = (System.Windows.Controls.Grid)target;
					return;
				case 3:
					this.DetailsRow = (System.Windows.Controls.RowDefinition)target;
					return;
				case 4:
					this.TitleText = (System.Windows.Controls.TextBlock)target;
					return;
				case 5:
					this.SubtitleText = (System.Windows.Controls.TextBlock)target;
					return;
				case 6:
					this.CountLabel = (System.Windows.Controls.Label)target;
					return;
				case 7:
					this.ProgressBar = (MahApps.Metro.Controls.MetroProgressBar)target;
					return;
				case 8:
					this.CoverImage = (System.Windows.Controls.Image)target;
					return;
				case 9:
					this.NameLabel = (System.Windows.Controls.Label)target;
					return;
				case 10:
					this.AuthorLabel = (System.Windows.Controls.Label)target;
					return;
				case 11:
					this.InfoPanel = (System.Windows.Controls.StackPanel)target;
					return;
				case 12:
					this.DiscountPanel = (System.Windows.Controls.StackPanel)target;
					return;
				case 13:
					this.OriginalPriceLabel = (System.Windows.Controls.Label)target;
					return;
				case 14:
					this.OriginalPriceText = (System.Windows.Controls.TextBlock)target;
					return;
				case 15:
					this.PriceLabel = (System.Windows.Controls.Label)target;
					return;
				case 16:
					this.PriceText = (System.Windows.Controls.TextBlock)target;
					return;
				case 17:
					this.StockLabel = (System.Windows.Controls.Label)target;
					return;
				case 18:
					this.PrimaryButton = (System.Windows.Controls.Button)target;
					this.PrimaryButton.Click += delegate(object sender, RoutedEventArgs e)
					{
						if (this.primaryClicked != null)
						{
							this.primaryClicked(this, EventArgs.Empty);
						}
					};
					return;
				case 19:
					this.SecondaryButton = (System.Windows.Controls.Button)target;
					this.SecondaryButton.Click += delegate(object sender, RoutedEventArgs e)
					{
						if (this.secondaryClicked != null)
						{
							this.secondaryClicked(this, EventArgs.Empty);
						}
					};
					return;
				case 20:
					((System.Windows.Controls.Button)target).Click += this.OnTertiaryButtonClick;
					return;
				case 21:
					((System.Windows.Controls.Button)target).Click += this.OnQuaternaryButtonClick;
					return;
				default:
					this.contentLoaded = true;
					break;
			}
		}
	}
}
