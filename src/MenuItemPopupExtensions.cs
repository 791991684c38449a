/*
 * Makes a MenuItem's template popup, found by name, open to the left of the item. If the item is
 * not loaded yet its template parts may not exist, so positioning waits for Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

internal static class MenuItemPopupExtensions
{
	internal static void PositionPopup(this MenuItem menuItem)
	{
		Popup popup;
		popup = menuItem.Template.FindName(StringResolver.Resolve(1282393513), menuItem) as Popup;
		if (popup != null)
		{
			popup.Placement = PlacementMode.Left;
			popup.PlacementTarget = menuItem;
		}
	}

	internal static void PositionPopupWhenLoaded(this MenuItem menuItem)
	{
		if (menuItem.IsLoaded)
		{
			menuItem.PositionPopup();
			return;
		}
		// The handler is never detached, so it runs again on every later Loaded event.
		menuItem.Loaded += delegate(object sender, RoutedEventArgs e)
		{
			menuItem.PositionPopup();
		};
	}
}
