/*
 * Builds WPF pieces for the main window: shared colour brushes, clickable module tiles in rows of
 * four, button hiding by permission, folder pick and open helpers, and static events that ask the
 * host to open or close views. AddIcon checks PermissionService.CanAccess for the title and places
 * a tile from CreateModuleIcon into a row from CurrentRow. A click on that tile calls
 * OpenFunction, which raises FunctionRequested. The static events are shared state: a request made
 * while no handler is attached is dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using AltaVo.Services;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace AltaVo.Helpers
{
    public static class UIHelper
    {
        public static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(26, 110, 197));
        public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        public static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(232, 133, 45));
        public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(229, 57, 53));
        public static readonly Brush Purple = new SolidColorBrush(Color.FromRgb(126, 87, 194));
        public static readonly Brush Teal = new SolidColorBrush(Color.FromRgb(0, 150, 136));
        /// <summary>
        /// The most tiles one row may hold. CurrentRow starts a new row once the last row has this
        /// many.
        /// </summary>
        private const int IconsPerRow = 4;

        /// <summary>
        /// Looks for Icons\&lt;title&gt;.png under the application base directory, so "Sales" maps
        /// to Icons\Sales.png. Returns null when the file is missing or any exception occurs, and
        /// the caller then draws a text tile instead.
        /// </summary>
        private static BitmapImage LoadIconImage(string title)
        {
            try
            {
                string path = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Icons",
                    title + ".png");

                if (System.IO.File.Exists(path))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not left open.
                    // Freeze makes the image read-only so it can be shared across threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns a 180x182 white card holding the icon and the title. A PNG found by
        /// LoadIconImage takes priority over the coloured text square.
        /// </summary>
        public static Border CreateModuleIcon(string title, string iconText, Brush color, RoutedEventHandler clickHandler = null)
        {
            BitmapImage iconImage = LoadIconImage(title);
            FrameworkElement iconElement;
            if (iconImage != null)
            {
                iconElement = new Image
                {
                    Source = iconImage,
                    Width = 96,
                    Height = 96,
                    Stretch = Stretch.Uniform
                };
            }
            else
            {
                TextBlock iconBlock = new TextBlock
                {
                    Text = iconText,
                    FontSize = iconText == null ? 20 :
                               iconText.Length <= 1 ? 40 :
                               iconText.Length <= 2 ? 30 : 20,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconElement = new Border
                {
                    Width = 104,
                    Height = 104,
                    CornerRadius = new CornerRadius(16),
                    Background = color,
                    Child = iconBlock
                };
            }

            TextBlock text = new TextBlock
            {
                Text = title,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // A resource reference makes the title colour follow later changes to the "TextBrush"
            // resource, where a plain assignment would not.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            StackPanel content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(iconElement);
            content.Children.Add(text);

            Border wrapper = new Border
            {
                Width = 180,
                Height = 182,
                Margin = new Thickness(8, 12, 8, 0),
                CornerRadius = new CornerRadius(12),
                Background = Brushes.White,
                Cursor = Cursors.Hand,
                Child = content
            };

            DropShadowEffect shadow = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 5,
                Direction = 270,
                Opacity = 0.35
            };
            wrapper.Effect = shadow;

            // Both hover handlers cast the sender to Border and the Effect to DropShadowEffect.
            // Replacing wrapper.Effect with another effect type would make these casts throw on
            // hover.
            wrapper.MouseEnter += delegate (object s, MouseEventArgs e)
            {
                Border currentWrapper = (Border)s;
                currentWrapper.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFDF7EC"));
                ((DropShadowEffect)currentWrapper.Effect).BlurRadius = 26;
                ((DropShadowEffect)currentWrapper.Effect).Opacity = 0.5;
            };
            wrapper.MouseLeave += delegate (object s, MouseEventArgs e)
            {
                Border currentWrapper = (Border)s;
                currentWrapper.Background = Brushes.White;
                ((DropShadowEffect)currentWrapper.Effect).BlurRadius = 18;
                ((DropShadowEffect)currentWrapper.Effect).Opacity = 0.35;
            };
            // The click fires when the left button is released over the card. It passes the
            // MouseButtonEventArgs through as the RoutedEventArgs.
            if (clickHandler != null)
                wrapper.MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e) { clickHandler(s, e); };
            return wrapper;
        }

        /// <summary>
        /// Walks the whole visual tree under root and sets each matched button's visibility from
        /// PermissionService.
        /// </summary>
        public static void ApplyButtonPermissions(DependencyObject root)
        {
            if (root == null) return;
            int found = 0;
            ApplyButtonPermissions(root, ref found);
        }

        /// <summary>
        /// ApplyTemplate runs before the walk so that a control's template children exist to be
        /// visited. Without it, buttons inside templates that are not yet applied would be missed.
        /// </summary>
        private static void ApplyButtonPermissions(DependencyObject root, ref int found)
        {
            if (root == null) return;

            Control control = root as Control;
            if (control != null)
                control.ApplyTemplate();

            Button button = root as Button;
            if (button != null)
            {
                found++;
                // Only buttons whose Content is a string can match, because other content gives
                // null here. When no feature matches, the button's visibility is left as it was.
                string feature = PermissionService.MatchButtonFeature(button.Content as string);
                if (feature != null)
                    button.Visibility = PermissionService.CanAccess(feature) ? Visibility.Visible : Visibility.Collapsed;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
                ApplyButtonPermissions(VisualTreeHelper.GetChild(root, i), ref found);
        }

        /// <summary>
        /// The title serves as both the permission key and the feature name sent to OpenFunction. A
        /// tile the user may not access is never created.
        /// </summary>
        public static void AddIcon(Panel panel, string title, string iconText, Brush color)
        {
            if (panel == null || !PermissionService.CanAccess(title)) return;
            Panel row = CurrentRow(panel);
            row.Children.Add(CreateModuleIcon(title, iconText, color, delegate (object s, RoutedEventArgs e)
            {
                OpenFunction(title);
            }));
        }

        /// <summary>
        /// Reuses the last child if it is a Panel with fewer than four children, otherwise appends
        /// a new centred horizontal row. For example, five tiles end up as one row of 4 and one row
        /// of 1. If the last child is not a Panel, a new row is always started.
        /// </summary>
        private static Panel CurrentRow(Panel panel)
        {
            if (panel.Children.Count > 0)
            {
                Panel lastRow = panel.Children[panel.Children.Count - 1] as Panel;
                if (lastRow != null && lastRow.Children.Count < IconsPerRow)
                    return lastRow;
            }

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(row);
            return row;
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog ends with anything other than OK. The
        /// starting path is applied only if it names an existing directory.
        /// </summary>
        public static string PickFolder(string description, string initialPath)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrWhiteSpace(initialPath) && System.IO.Directory.Exists(initialPath))
                    dialog.SelectedPath = initialPath;
                return dialog.ShowDialog() == DialogResult.OK
                    ? dialog.SelectedPath
                    : null;
            }
        }

        /// <summary>
        /// A blank or missing folder shows an information box and returns without starting
        /// Explorer.
        /// </summary>
        public static void OpenFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
            {
                MessageBox.Show("目录不存在：" + folder, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The quotes keep a path that contains spaces as a single Explorer argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        }

        /// <summary>
        /// Raised by OpenFunction with the feature name for the host to open.
        /// </summary>
        public static event Action<string> FunctionRequested;
        public static void OpenFunction(string featureName)
        {
            if (FunctionRequested != null) FunctionRequested(featureName);
        }

        /// <summary>
        /// Raised by RequestCloseCurrentTab, which takes no arguments.
        /// </summary>
        public static event Action CloseRequested;
        public static void RequestCloseCurrentTab()
        {
            if (CloseRequested != null) CloseRequested();
        }

        /// <summary>
        /// Raised by OpenView with a tab title and ready-made content.
        /// </summary>
        public static event Action<string, UIElement> ViewRequested;
        public static void OpenView(string title, UIElement content)
        {
            if (ViewRequested != null) ViewRequested(title, content);
        }
    }
}
