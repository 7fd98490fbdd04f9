using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CdrSpotOutline
{
    /// <summary>
    /// The chrome of the text windows: the Visuals palette and button looks, plus the settings tabs,
    /// switches and progress bar, and the common window frame.
    /// </summary>
    internal static class TextCorrectionVisuals
    {
        internal static readonly Brush Ink = Visuals.Ink;
        internal static readonly Brush Muted = Visuals.Muted;
        internal static readonly Brush Line = new SolidColorBrush(Color.FromRgb(207, 216, 213));
        internal static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(246, 248, 247));

        /// <summary>
        /// Builds on Visuals.Resources, so ActionButton, PrimaryButton and the keyless Button and
        /// TextBox styles are the same as the toolbar's. Each call returns new style objects.
        /// </summary>
        internal static ResourceDictionary Resources()
        {
            ResourceDictionary resources = Visuals.Resources();
            Style quiet = new Style(typeof(Button), (Style)resources["ActionButton"]);
            quiet.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            quiet.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            quiet.Setters.Add(new Setter(Control.ForegroundProperty, Muted));
            resources["QuietButton"] = quiet;
            Style password = new Style(typeof(PasswordBox));
            password.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
            password.Setters.Add(new Setter(Control.BorderBrushProperty, Line));
            password.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            password.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            resources[typeof(PasswordBox)] = password;
            Style item = new Style(typeof(ComboBoxItem));
            item.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
            resources[typeof(ComboBoxItem)] = item;
            Style tab = new Style(typeof(TabItem));
            tab.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
            tab.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            tab.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            resources["SettingsTab"] = tab;
            Style tabs = new Style(typeof(TabControl));
            tabs.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            tabs.Setters.Add(new Setter(Control.BorderBrushProperty, Line));
            tabs.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, tab));
            resources["SettingsTabs"] = tabs;
            Style toggle = new Style(typeof(CheckBox));
            toggle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            toggle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 3)));
            toggle.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            resources["SettingsSwitch"] = toggle;
            Style progress = new Style(typeof(ProgressBar));
            progress.Setters.Add(new Setter(FrameworkElement.HeightProperty, 4.0));
            progress.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            progress.Setters.Add(new Setter(Control.BackgroundProperty, Surface));
            progress.Setters.Add(new Setter(Control.ForegroundProperty, Visuals.Green));
            resources["SettingsProgress"] = progress;
            return resources;
        }

        /// <summary>
        /// Fonts, colours and resources shared by every text window. Called before the content is
        /// built, so the content's styles resolve against these resources.
        /// </summary>
        internal static void Configure(Window window)
        {
            window.Resources = Resources();
            window.Background = Brushes.White;
            window.Foreground = Ink;
            window.FontFamily = new FontFamily("Microsoft YaHei UI");
            window.FontSize = 13;
            window.UseLayoutRounding = true;
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Sets the window content: a title row carrying the window title and, on its right, the
        /// optional header, then a thin line, then the content.
        /// </summary>
        internal static void Shell(Window window, UIElement content, UIElement header = null)
        {
            DockPanel root = new DockPanel();
            DockPanel top = new DockPanel { Margin = new Thickness(16, 10, 4, 8) };
            if (header != null)
            {
                DockPanel.SetDock(header, Dock.Right);
                top.Children.Add(header);
            }
            top.Children.Add(new TextBlock
            {
                Text = window.Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = Ink, VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            Border line = new Border { Height = 1, Background = Line };
            DockPanel.SetDock(line, Dock.Top);
            root.Children.Add(line);
            root.Children.Add(content);
            window.Content = root;
        }

        /// <summary>
        /// Asks before work is dropped. Only the action button confirms; Enter, Escape and closing
        /// the dialog keep editing.
        /// </summary>
        internal static bool Confirm(Window owner, string title, string message, string action)
        {
            return new TextCorrectionConfirmWindow(title, message, action) { Owner = owner }.ShowDialog() == true;
        }
    }
}
