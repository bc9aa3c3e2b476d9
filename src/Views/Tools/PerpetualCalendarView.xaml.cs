/*
 * Builds a one-year wall calendar as twelve month panels, each with a weekday header and a 6×7
 * grid of day cells, and rebuilds all of them in Render whenever the displayed year changes. Every
 * cell is recorded with its date in `_cells`/`_cellDates`, so a click only updates `_selected`,
 * repaints backgrounds and rewrites the detail text, without rebuilding the grid. The displayed
 * year (`_year`) and the selected date (`_selected`) are separate state: the previous/next year
 * buttons change only `_year`, so the detail text can describe a day outside the year on screen.
 * Lunar, stem-branch, zodiac, constellation and weekday text all come from LunarHelper.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AltaVo.Helpers;

namespace AltaVo.Views.Tools
{
    /// <summary>
    /// Wall calendar (perpetual style): switch year and month, view lunar dates,
    /// zodiac and constellation for any day.
    /// </summary>
    public partial class PerpetualCalendarView : UserControl
    {
        #region Colors

        /// <summary>
        /// These brushes are static, so one instance of each is shared by every cell of every
        /// calendar view.
        /// </summary>
        private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        private static readonly Brush LunarBrush = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
        private static readonly Brush WeekendBrush = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
        private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
        private static readonly Brush SelectedCellBrush = new SolidColorBrush(Color.FromRgb(0xCF, 0xE4, 0xFF));
        private static readonly Brush TodayCellBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0));
        private static readonly Brush GridLineBrush = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC));
        private static readonly Brush PanelBorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));

        /// <summary>
        /// Sunday comes first, which matches DayOfWeek numbering (Sunday = 0) and the offset
        /// CreateMonthPanel uses to line up the first week.
        /// </summary>
        private static readonly string[] WeekdayNames = { "日", "一", "二", "三", "四", "五", "六" };

        #endregion

        // Every rendered cell and its date, in the same order, so a click can
        // repaint all backgrounds (see Repaint).
        private readonly List<Border> _cells = new List<Border>();
        private readonly List<DateTime> _cellDates = new List<DateTime>();
        /// <summary>
        /// The year currently laid out; it changes independently of `_selected`.
        /// </summary>
        private int _year;
        private DateTime _selected;

        public PerpetualCalendarView()
        {
            InitializeComponent();
            _selected = DateTime.Today;
            _year = _selected.Year;
            // The first build waits for Loaded, and since Loaded can be raised again when the
            // control is re-added to the visual tree, each time rebuilds the grid.
            Loaded += (s, e) => Render();
        }

        #region Navigation

        private void PrevYear_Click(object sender, RoutedEventArgs e)
        {
            // Only the displayed year moves, and `_selected` keeps its value, so its highlight
            // shows only if that date falls inside the new grid.
            _year--;
            Render();
        }

        private void NextYear_Click(object sender, RoutedEventArgs e)
        {
            _year++;
            Render();
        }

        private void ThisYear_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the year arrows, this resets both the selection and the displayed year to
            // today.
            _selected = DateTime.Today;
            _year = _selected.Year;
            Render();
        }

        #endregion

        #region Rendering

        private void Render()
        {
            TitleText.Text = _year + " 年";
            // A mid-year date lies after the lunar new year (always in late January or February),
            // so the stem-branch and zodiac describe the lunar year that covers most of `_year`.
            var stemBranch = LunarHelper.StemBranchYear(new DateTime(_year, 7, 1));
            // Gregorian leap-year rule: for example, 2024 gives 闰年, 1900 gives 平年 because it is a
            // century not divisible by 400, and 2000 gives 闰年.
            InfoText.Text = "农历 " + stemBranch + "　生肖：" + LunarHelper.Zodiac(new DateTime(_year, 7, 1)) + "　"
                            + ((_year % 4 == 0 && (_year % 100 != 0 || _year % 400 == 0)) ? "闰年 366 天" : "平年 365 天");

            MonthGrid.Children.Clear();
            // Both lists must be cleared together with the panels, or Repaint would keep indexing
            // cells from the previous year that are no longer shown.
            _cells.Clear();
            _cellDates.Clear();
            for (int month = 1; month <= 12; month++)
            {
                MonthGrid.Children.Add(CreateMonthPanel(month));
            }

            // Refreshes the detail text for `_selected`, which may belong to a year other than
            // `_year`.
            UpdateSelected();
        }

        private UIElement CreateMonthPanel(int month)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = month + " 月",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3),
                Foreground = NormalBrush
            });

            var heads = new UniformGrid { Rows = 1, Columns = 7 };
            foreach (string name in WeekdayNames)
            {
                heads.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = HeaderBrush
                });
            }
            panel.Children.Add(heads);

            var grid = new UniformGrid { Rows = 6, Columns = 7 };
            DateTime first = new DateTime(_year, month, 1);
            // Steps back to the Sunday that starts the first row; e.g. if the 1st is a Wednesday
            // (DayOfWeek 3), start is three days earlier.
            DateTime start = first.AddDays(-(int)first.DayOfWeek);
            // 42 cells (6 weeks) always fit: the worst case, a 31-day month starting on Saturday,
            // needs 6 + 31 = 37.
            for (int i = 0; i < 42; i++)
            {
                DateTime date = start.AddDays(i);
                // Days from the neighbouring months still get cells so columns stay aligned, which
                // means a date near a month boundary is in `_cells` twice, once per panel.
                grid.Children.Add(CreateCell(date, date.Month == month));
            }
            panel.Children.Add(grid);

            return new Border
            {
                BorderBrush = PanelBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(5),
                Padding = new Thickness(5),
                Child = panel
            };
        }

        private UIElement CreateCell(DateTime date, bool inMonth)
        {
            bool weekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
            // IsSupported is checked first so that LunarDay is only called for dates it covers;
            // the lunar month name is shown only on lunar day 初一.
            bool firstDay = LunarHelper.IsSupported(date) && LunarHelper.LunarDay(date) == "初一";

            var dayText = new TextBlock
            {
                Text = date.Day.ToString(),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = !inMonth ? Brushes.Transparent : (weekend ? WeekendBrush : NormalBrush)
            };
            var lunarText = new TextBlock
            {
                Text = (inMonth && firstDay) ? LunarHelper.LunarMonth(date) : string.Empty,
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = LunarBrush
            };

            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(dayText);
            panel.Children.Add(lunarText);

            var cell = new Border
            {
                BorderBrush = GridLineBrush,
                BorderThickness = new Thickness(0, 0, 0.5, 0.5),
                Background = BackgroundFor(date),
                Child = panel,
                Cursor = Cursors.Hand,
                ToolTip = date.ToString("yyyy-MM-dd") + " " + LunarHelper.LunarText(date)
            };
            // The lambda captures this cell's own date, so a click selects it, repaints every cell
            // and rewrites the details without rebuilding any panel.
            cell.MouseLeftButtonUp += (s, e) =>
            {
                _selected = date;
                Repaint();
                UpdateSelected();
            };

            _cells.Add(cell);
            _cellDates.Add(date);
            return cell;
        }

        private void Repaint()
        {
            // Relies on `_cells` and `_cellDates` being filled in the same order, so index i of
            // one pairs with index i of the other.
            for (int i = 0; i < _cells.Count; i++)
            {
                _cells[i].Background = BackgroundFor(_cellDates[i]);
            }
        }

        private Brush BackgroundFor(DateTime date)
        {
            // Selection wins over today, so when today is selected it shows the selected colour.
            if (date.Date == _selected.Date)
            {
                return SelectedCellBrush;
            }

            return date.Date == DateTime.Today ? TodayCellBrush : Brushes.White;
        }

        private void UpdateSelected()
        {
            // Weeks begin on Monday and week 1 is the week containing 1 January; e.g. if 1 January
            // is a Sunday, 2 January already counts as week 2.
            int weekOfYear = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                _selected, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);

            SelectedText.Text = _selected.ToString("yyyy年M月d日") + "　"
                                + LunarHelper.WeekdayName(_selected) + "　农历 "
                                + LunarHelper.StemBranchYear(_selected) + " " + LunarHelper.LunarText(_selected);
            SelectedDetail.Text = "生肖：" + LunarHelper.Zodiac(_selected) + "　星座：" + LunarHelper.Constellation(_selected)
                                  + "　公历第 " + _selected.DayOfYear + " 天　第 " + weekOfYear + " 周"
                                  + "　（点格子可查看其它日期）";
        }

        #endregion
    }
}
