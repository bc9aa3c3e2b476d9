/*
 * Shows one check box per column name, pre-checked from a case-insensitive set of the currently
 * visible names, and lets the user check all, clear all or reset to the default names before
 * confirming. Confirming collects the checked names in option order into VisibleNames and sets
 * DialogResult to true. Cancelling sets it to false and leaves VisibleNames at the copy of the
 * defaults made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AltaVo.Views.Shared
{
    /// <summary>列表标题显示/隐藏设置窗口。有的列默认隐藏，有的默认显示，点选就地切换。</summary>
    public partial class DisplaySettingsWindow : Window
    {
        private readonly List<string> _options;
        private readonly List<string> _defaultVisible;
        /// <summary>
        /// One box per entry of _options, in the same order; Ok_Click relies on this to give
        /// VisibleNames the option order rather than the order of the visible list.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        public List<string> VisibleNames { get; private set; }

        public DisplaySettingsWindow(string title, string hint, IList<string> options,
            IEnumerable<string> visible, IList<string> defaultVisible)
        {
            InitializeComponent();
            Title = title;
            HintText.Text = hint;
            _options = new List<string>(options);
            _defaultVisible = new List<string>(defaultVisible);

            // Lookup ignores case, so a visible name "Price" checks an option "price". A null
            // visible list yields an empty set, so every box starts unchecked.
            var set = new System.Collections.Generic.HashSet<string>(
                visible ?? new string[0], System.StringComparer.OrdinalIgnoreCase);
            foreach (var o in _options)
            {
                var cb = new CheckBox { Content = o, FontSize = 13, Margin = new Thickness(0, 4, 0, 4), IsChecked = set.Contains(o) };
                _boxes.Add(cb);
                OptionPanel.Children.Add(cb);
            }
            VisibleNames = new List<string>(_defaultVisible); // 关闭时为取消时的还原值
        }

        private void Apply(IEnumerable<string> names)
        {
            var set = new System.Collections.Generic.HashSet<string>(names ?? new string[0], System.StringComparer.OrdinalIgnoreCase);
            // Content holds the option string, so Convert.ToString recovers the name. Names that
            // match no option are ignored.
            foreach (var cb in _boxes) cb.IsChecked = set.Contains(Convert.ToString(cb.Content));
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _boxes) cb.IsChecked = true;
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _boxes) cb.IsChecked = false;
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            Apply(_defaultVisible);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var names = new List<string>();
            foreach (var cb in _boxes)
                if (cb.IsChecked == true) names.Add(Convert.ToString(cb.Content));
            VisibleNames = names;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
