/*
 * Shows a month as a grid of 42 day cells that starts on the Sunday on or before the 1st, with
 * lunar text from LunarHelper and separate colours for today, the selected date, weekends and days
 * outside the month. _month always holds the first day of the shown month, and _selected holds the
 * chosen date. The navigation buttons and cell clicks update these two fields and then call
 * Render. Render rebuilds the header, the selected-date details and every cell from scratch.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AltaVo.Helpers;

namespace AltaVo.Views.Tools
{
    public partial class CalendarView : UserControl
    {
        /// <summary>
        /// Static brushes, created once and shared by every cell of every instance.
        /// </summary>
        private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        private static readonly Brush LightBrush = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB));
        private static readonly Brush LunarBrush = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
        private static readonly Brush LunarSelectedBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66));
        private static readonly Brush WeekendBrush = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
        private static readonly Brush SelectedCellBrush = new SolidColorBrush(Color.FromRgb(0xCF, 0xE4, 0xFF));
        private static readonly Brush TodayCellBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0));
        private static readonly Brush GridLineBrush = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC));

        /// <summary>
        /// Always day 1, so AddMonths never clamps the day and _month.Month names the shown month.
        /// </summary>
        private DateTime _month;
        private DateTime _selected;

        public CalendarView()
        {
            InitializeComponent();
            _selected = DateTime.Today;
            _month = new DateTime(_selected.Year, _selected.Month, 1);
            // The first render waits for Loaded.
            Loaded += (s, e) => Render();
        }

        /// <summary>
        /// Month navigation keeps _selected, so the highlight reappears when its month is shown
        /// again.
        /// </summary>
        private void PrevMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); Render(); }
        private void NextMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); Render(); }

        private void Today_Click(object sender, RoutedEventArgs e)
        {
            _selected = DateTime.Today;
            _month = new DateTime(_selected.Year, _selected.Month, 1);
            Render();
        }

        private void Render()
        {
            TitleText.Text = _month.ToString("yyyy 年 M 月");
            var today = DateTime.Today;
            TodayText.Text = "今天：" + today.ToString("yyyy年M月d日") + " " + LunarHelper.WeekdayName(today) + "\u3000农历" + LunarHelper.LunarText(today);
            ShowSelected();

            DayGrid.Children.Clear();
            // DayOfWeek counts Sunday as 0, so this is the number of leading days from the
            // previous month. For a month that starts on a Wednesday it is 3, and the first cell
            // is the Sunday three days earlier.
            var offset = (int)_month.DayOfWeek;
            var first = _month.AddDays(-offset);
            // 42 cells, six weeks of seven days, hold up to 6 leading days plus 31 days.
            for (var i = 0; i < 42; i++)
            {
                var date = first.AddDays(i);
                // Comparing only the month is enough, because 42 days never reach the same month
                // number in another year.
                DayGrid.Children.Add(CreateCell(date, date.Month == _month.Month));
            }
        }

        private UIElement CreateCell(DateTime date, bool inMonth)
        {
            var isToday = date.Date == DateTime.Today;
            var isSelected = date.Date == _selected.Date;
            var isWeekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
            // The weekend colour applies only to days inside the month; other days are shown
            // light.
            var day = new TextBlock { Text = date.Day.ToString(CultureInfo.InvariantCulture), FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, Foreground = inMonth ? (isWeekend ? WeekendBrush : NormalBrush) : LightBrush };
            var lunar = new TextBlock { Text = LunarHelper.LunarShort(date), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Foreground = inMonth ? LunarBrush : LightBrush };
            if (isSelected) lunar.Foreground = LunarSelectedBrush;
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(day);
            inner.Children.Add(lunar);
            var border = new Border { BorderBrush = GridLineBrush, BorderThickness = new Thickness(0, 0, 1, 1) };
            // The selected background wins over the today background.
            border.Background = isSelected ? SelectedCellBrush : (isToday ? TodayCellBrush : Brushes.White);
            border.Child = inner;
            border.Cursor = Cursors.Hand;
            // The handler captures this cell's date. Clicking a day from a neighbouring month
            // selects it and switches the view to that month.
            border.MouseLeftButtonUp += (s, e) =>
            {
                _selected = date;
                if (date.Month != _month.Month) _month = new DateTime(date.Year, date.Month, 1);
                Render();
            };
            return border;
        }

        private void ShowSelected()
        {
            SelectedText.Text = _selected.ToString("yyyy年M月d日") + "\u3000" + LunarHelper.WeekdayName(_selected);
            // Weeks start on Monday, and week 1 is the one that holds 1 January
            // (CalendarWeekRule.FirstDay).
            var week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(_selected, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            SelectedDetail.Text = "农历 " + LunarHelper.StemBranchYear(_selected) + "\u3000" + LunarHelper.LunarText(_selected) + "\u3000生肖：" + LunarHelper.Zodiac(_selected) + "\u3000星座：" + LunarHelper.Constellation(_selected) + "\u3000当年第 " + _selected.DayOfYear + " 天\u3000第 " + week + " 周";
        }
    }
}
