using System;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace App
{
	internal sealed class ItemBrowserWindow : BaseWindow, System.Windows.Markup.IComponentConnector
	{
		internal delegate void ActionHandler(object sender, string action, string argument, string value);

		private ItemBrowserWindow.ActionHandler actionInvoked;

		private Product item;

		internal System.Windows.Controls.WebBrowser Browser;

		private bool contentLoaded;

		public ItemBrowserWindow()
		{
			this.InitializeComponent();
			base.ShowCloseButton = true;
			base.Loaded += new RoutedEventHandler(this.OnWindowLoaded);
		}

		internal void AddActionInvoked(ItemBrowserWindow.ActionHandler handler)
		{
			ItemBrowserWindow.ActionHandler current = this.actionInvoked;
			ItemBrowserWindow.ActionHandler previous;
			do
			{
				previous = current;
				ItemBrowserWindow.ActionHandler combined = (ItemBrowserWindow.ActionHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<ItemBrowserWindow.ActionHandler>(ref this.actionInvoked, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		internal void RemoveActionInvoked(ItemBrowserWindow.ActionHandler handler)
		{
			ItemBrowserWindow.ActionHandler current = this.actionInvoked;
			ItemBrowserWindow.ActionHandler previous;
			do
			{
				previous = current;
				ItemBrowserWindow.ActionHandler remaining = (ItemBrowserWindow.ActionHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<ItemBrowserWindow.ActionHandler>(ref this.actionInvoked, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		internal Product GetItem()
		{
			return this.item;
		}

		internal void SetItem(Product value)
		{
			this.item = value;
			if (this.item != null)
			{
				base.Title = string.Format(LocalizedResources.GetResourceText05(), this.item.Name);
				return;
			}
			base.Title = null;
		}

		private NameValueCollection ParseQuery(Uri uri)
		{
			return HttpUtility.ParseQueryString(uri.Query);
		}

		private async void OnBrowserNavigating(object sender, NavigatingCancelEventArgs e)
		{
			if (e.Uri.Host.Contains(ResourceStrings.Get(-342215983)))
			{
				this.Width = Math.Max(this.Width, 1024.0);
				this.Height = Math.Max(this.Height, 768.0);
				Rect workArea = SystemParameters.WorkArea;
				this.Left = (workArea.Width - this.Width) / 2.0 + workArea.Left;
				this.Top = (workArea.Height - this.Height) / 2.0 + workArea.Top;
				return;
			}
			if (!(e.Uri.Scheme == ResourceStrings.Get(-342215998)))
			{
				return;
			}
			e.Cancel = true;
			string host = e.Uri.Host;
			if (host == ResourceStrings.Get(-342216129))
			{
				NameValueCollection query = this.ParseQuery(e.Uri);
				if (query != null && this.actionInvoked != null)
				{
					this.actionInvoked(this, query.Get(ResourceStrings.Get(-342216399)), query.Get(ResourceStrings.Get(-342216165)), query.Get(ResourceStrings.Get(-342216178)));
				}
				return;
			}
			if (!(host == ResourceStrings.Get(-342216147)))
			{
				return;
			}
			string text = e.Uri.PathAndQuery;
			if (!string.IsNullOrEmpty(text))
			{
				text = text.Substring(1);
				int queryStart = text.IndexOf('?');
				if (queryStart >= 0)
				{
					text = text.Substring(0, queryStart);
				}
				text = Uri.UnescapeDataString(text);
			}
			this.Browser.Visibility = Visibility.Hidden;
			await this.ShowMessage(string.Format(LocalizedResources.GetResourceText11(), this.item.Name), text);
			this.Browser.Visibility = Visibility.Visible;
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
			Uri resourceLocator = new Uri(ResourceStrings.Get(-342216068), UriKind.Relative);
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
					((System.Windows.Controls.Button)target).Click += delegate(object sender, RoutedEventArgs e)
					{
						Process.Start(this.item.BuildPurchaseLink(null));
						this.CloseWindow();
					};
					return;
				case 2:
					this.Browser = (System.Windows.Controls.WebBrowser)target;
					this.Browser.Navigating += new NavigatingCancelEventHandler(this.OnBrowserNavigating);
					return;
				default:
					this.contentLoaded = true;
					break;
			}
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			if (this.item != null)
			{
				this.Browser.Navigate(this.GetItem().licenseKey);
			}
		}
	}
}
