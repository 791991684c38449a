// STAND-IN for the MahApps.Metro library (not served by any registry here): only what this
// program uses, built on plain WPF. MetroWindow lays out its window commands above its content
// and its flyouts over it; the message dialog is a real modal window.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using MahApps.Metro.Controls.Dialogs;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro
{
    public sealed class AppTheme
    {
        internal AppTheme(ResourceDictionary resources)
        {
            Resources = resources;
        }

        public ResourceDictionary Resources { get; }
    }

    public sealed class Accent
    {
        internal Accent(ResourceDictionary resources)
        {
            Resources = resources;
        }

        public ResourceDictionary Resources { get; }
    }

    public static class ThemeManager
    {
        /// <summary>
        /// "BaseLight" or "BaseDark": the window's background and text brushes; null for another
        /// name.
        /// </summary>
        public static AppTheme GetAppTheme(string name)
        {
            if (name != "BaseLight" && name != "BaseDark")
            {
                return null;
            }
            bool light = name == "BaseLight";
            return new AppTheme(new ResourceDictionary
            {
                { "WhiteBrush", light ? Brushes.White : Brushes.Black },
                { "BlackBrush", light ? Brushes.Black : Brushes.White }
            });
        }

        /// <summary>
        /// An accent named by a WPF colour name ("Red"): its colour and brush; null for another
        /// name.
        /// </summary>
        public static Accent GetAccent(string name)
        {
            Color color;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(name);
            }
            catch (FormatException)
            {
                return null;
            }
            return new Accent(new ResourceDictionary { { "AccentColor", color }, { "AccentColorBrush", new SolidColorBrush(color) } });
        }
    }
}

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public Brush GlowBrush
        {
            get { return BorderBrush; }
            set { BorderBrush = value; }
        }

        public bool ShowCloseButton { get; set; } = true;

        public WindowCommands LeftWindowCommands { get; set; }

        public WindowCommands RightWindowCommands { get; set; }

        public FlyoutsControl Flyouts { get; set; }

        /// <summary>
        /// Once the markup is read: the commands in a bar above the content, the flyouts over it.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            var bar = new DockPanel { LastChildFill = false };
            if (LeftWindowCommands != null)
            {
                bar.Children.Add(LeftWindowCommands);
            }
            if (RightWindowCommands != null)
            {
                DockPanel.SetDock(RightWindowCommands, Dock.Right);
                bar.Children.Add(RightWindowCommands);
            }
            var body = new Grid();
            if (Content is UIElement content)
            {
                Content = null;
                body.Children.Add(content);
            }
            if (Flyouts != null)
            {
                body.Children.Add(Flyouts);
            }
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(body);
            Content = root;
            if (BorderBrush != null && BorderThickness == default(Thickness))
            {
                BorderThickness = new Thickness(1);
            }
        }
    }

    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel)) { });
            ItemsPanel.VisualTree.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        }
    }

    public class FlyoutsControl : ItemsControl
    {
        public FlyoutsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
        }
    }

    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// A panel shown at one side of the window while IsOpen.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(Flyout), new FrameworkPropertyMetadata(false, (d, e) => ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position", typeof(Position), typeof(Flyout), new FrameworkPropertyMetadata(Position.Left, (d, e) => ((Flyout)d).Place()));

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            Background = SystemColors.ControlBrush;
            Place();
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public Position Position
        {
            get { return (Position)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        private void Place()
        {
            Position position = Position;
            HorizontalAlignment = position == Position.Left ? HorizontalAlignment.Left : position == Position.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            VerticalAlignment = position == Position.Top ? VerticalAlignment.Top : position == Position.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        }
    }

    /// <summary>
    /// A busy mark: a running progress bar while IsActive.
    /// </summary>
    public class ProgressRing : ContentControl
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing), new FrameworkPropertyMetadata(true, (d, e) => ((ProgressRing)d).bar.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Hidden));

        private readonly ProgressBar bar = new ProgressBar { IsIndeterminate = true, MinWidth = 16, MinHeight = 4 };

        public ProgressRing()
        {
            Content = bar;
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }

    public class MetroProgressBar : ProgressBar
    {
    }

    public class MetroAnimatedSingleRowTabControl : TabControl
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
        FirstAuxiliary
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public string FirstAuxiliaryButtonText { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows the message in a modal window owned by the given one, with the buttons the style
        /// names; closing the window without a button counts as Negative.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            var result = MessageDialogResult.Negative;
            var dialog = new Window
            {
                Title = title,
                Owner = window,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Action<string, MessageDialogResult> add = (text, value) =>
            {
                var button = new Button { Content = text, Margin = new Thickness(4), MinWidth = 80 };
                button.Click += (s, e) =>
                {
                    result = value;
                    dialog.Close();
                };
                buttons.Children.Add(button);
            };
            add(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
            if (style != MessageDialogStyle.Affirmative)
            {
                add(settings.NegativeButtonText, MessageDialogResult.Negative);
            }
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
            {
                add(settings.FirstAuxiliaryButtonText, MessageDialogResult.FirstAuxiliary);
            }
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(4) });
            panel.Children.Add(buttons);
            dialog.Content = panel;
            dialog.ShowDialog();
            return Task.FromResult(result);
        }
    }
}
