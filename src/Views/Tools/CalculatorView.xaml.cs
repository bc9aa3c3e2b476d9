/*
 * Keyboard keys and buttons feed a small set of methods that edit a text entry and drive a
 * pending-operator state machine. The entry string is what the display shows: Current parses it,
 * and Format writes results back to it. ApplyOperator folds the pending operator into the
 * accumulator once a new operand exists, so chained input such as 2 + 3 * 4 = works left to right
 * and gives 20. Equals finishes the pending operator, and pressing it again repeats the last
 * operator and operand. A zero divisor, the square root of a negative number or the inverse of 0
 * shows a message box and leaves every field unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AltaVo.Views.Tools
{
    public partial class CalculatorView : UserControl
    {
        /// <summary>
        /// The text being shown and edited. Current always parses it, so any text that is not a
        /// number, such as what Format returns for NaN or infinity, reads as 0.
        /// </summary>
        private string _entry = "0";
        /// <summary>
        /// Set after an operator, Equals, Clear or a unary result, so the next digit or dot
        /// replaces the entry instead of appending to it.
        /// </summary>
        private bool _fresh = true;
        /// <summary>
        /// True when the entry is a percent or unary result: it is fresh for typing, but still the
        /// operand of a pending operator, so 2 + 9 √ + gives 5.
        /// </summary>
        private bool _unaryResult;
        /// <summary>
        /// Left operand of the pending operator, and the result after Equals.
        /// </summary>
        private double _accumulator;
        /// <summary>
        /// Operator that is waiting for its right operand; null when none is waiting.
        /// </summary>
        private string _pending;
        /// <summary>
        /// Equals saves these two so that pressing it again repeats the step: 2 + 3 = gives 5, and
        /// = again gives 8.
        /// </summary>
        private string _lastOperator;
        private double _lastOperand;

        public CalculatorView()
        {
            InitializeComponent();
            // The control is given focus on load so PreviewKeyDown gets keys without a click
            // first; UserControl is not focusable by default.
            Loaded += (s, e) => { Focusable = true; Focus(); };
            PreviewKeyDown += View_PreviewKeyDown;
        }

        private void View_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.D0:
                case Key.NumPad0: Digit("0"); break;
                case Key.D1:
                case Key.NumPad1: Digit("1"); break;
                case Key.D2:
                case Key.NumPad2: Digit("2"); break;
                case Key.D3:
                case Key.NumPad3: Digit("3"); break;
                case Key.D4:
                case Key.NumPad4: Digit("4"); break;
                case Key.D5:
                case Key.NumPad5: Digit("5"); break;
                case Key.D6:
                case Key.NumPad6: Digit("6"); break;
                case Key.D7:
                case Key.NumPad7: Digit("7"); break;
                case Key.D8:
                case Key.NumPad8: Digit("8"); break;
                case Key.D9:
                case Key.NumPad9: Digit("9"); break;
                case Key.Add: ApplyOperator("+"); break;
                case Key.Subtract: ApplyOperator("-"); break;
                case Key.Multiply: ApplyOperator("*"); break;
                case Key.Divide: ApplyOperator("/"); break;
                case Key.Return: Equals(); break;
                case Key.Back: Backspace(); break;
                case Key.Escape: Clear(); break;
                case Key.Decimal:
                case Key.OemPeriod: Dot(); break;
                // Keys that are not mapped return here without setting Handled, so they keep their
                // normal handling.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Each button carries its digit or operator symbol in Tag, and the cast needs that Tag to
        /// be a string.
        /// </summary>
        private void Digit_Click(object sender, RoutedEventArgs e) => Digit((string)((Button)sender).Tag);
        private void Operator_Click(object sender, RoutedEventArgs e) => ApplyOperator((string)((Button)sender).Tag);
        private void Dot_Click(object sender, RoutedEventArgs e) => Dot();
        private void Equals_Click(object sender, RoutedEventArgs e) => Equals();
        private void Clear_Click(object sender, RoutedEventArgs e) => Clear();
        private void Backspace_Click(object sender, RoutedEventArgs e) => Backspace();
        /// <summary>
        /// Divides the entry by 100 and marks it as a unary result: with 200 + pending, pressing 50
        /// % gives 0.5, which the next operator takes as the right operand.
        /// </summary>
        private void Percent_Click(object sender, RoutedEventArgs e) { _entry = Format(Current() / 100.0); _fresh = true; _unaryResult = true; Refresh(); }

        private void Sign_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the minus sign on the text itself and keeps "0" unsigned; _fresh is not
            // changed.
            if (_entry.StartsWith("-", StringComparison.Ordinal)) _entry = _entry.Substring(1);
            else if (_entry != "0") _entry = "-" + _entry;
            Refresh();
        }

        private void Sqrt_Click(object sender, RoutedEventArgs e)
        {
            var value = Current();
            if (value < 0) { Warn("负数不能开平方。"); return; }
            Unary(Math.Sqrt(value));
        }

        private void Square_Click(object sender, RoutedEventArgs e) => Unary(Current() * Current());

        private void Inverse_Click(object sender, RoutedEventArgs e)
        {
            var value = Current();
            if (value == 0) { Warn("0 不能取倒数。"); return; }
            Unary(1 / value);
        }

        private void Mod_Click(object sender, RoutedEventArgs e) => ApplyOperator("%");

        private void Digit(string digit)
        {
            // A leading "0" is replaced, so "0" then 7 gives "7". Once the entry is 16 characters
            // long, further digits are ignored.
            if (_fresh) { _entry = digit; _fresh = false; }
            else if (_entry == "0") _entry = digit;
            else if (_entry.Length < 16) _entry += digit;
            Refresh();
        }

        private void Dot()
        {
            // A fresh entry starts as "0.", and a second dot is ignored.
            if (_fresh) { _entry = "0."; _fresh = false; }
            else if (_entry.IndexOf(".", StringComparison.Ordinal) < 0) _entry += ".";
            Refresh();
        }

        private void Backspace()
        {
            // A computed result cannot be shortened; only typed input can.
            if (_fresh) return;
            // A lone digit with a sign, such as "-5", goes back to "0", never to a bare "-".
            _entry = _entry.TrimStart('-').Length <= 1 ? "0" : _entry.Substring(0, _entry.Length - 1);
            Refresh();
        }

        private void Clear()
        {
            _accumulator = 0; _pending = null; _lastOperator = null; _lastOperand = 0; _entry = "0"; _fresh = true;
            HintText.Text = string.Empty;
            Refresh();
        }

        private void ApplyOperator(string op)
        {
            var current = Current();
            // Computes only when a new operand was typed or a unary result stands. Operators
            // pressed in a row just replace the pending one: 2 + * 3 = gives 6.
            if (!string.IsNullOrEmpty(_pending) && (!_fresh || _unaryResult))
            {
                double result;
                if (!TryCompute(_accumulator, current, _pending, out result)) return;
                _accumulator = result;
                _entry = Format(result);
            }
            else _accumulator = current;
            // _lastOperator is cleared so that the next Equals uses the new pending operator
            // instead of repeating an old one.
            _pending = op; _fresh = true; _unaryResult = false; _lastOperator = null;
            Refresh();
            HintText.Text = Format(_accumulator) + " " + OperatorText(op);
        }

        private void Equals()
        {
            var op = !string.IsNullOrEmpty(_pending) ? _pending : _lastOperator;
            if (string.IsNullOrEmpty(op)) return;
            // With an operator pending, the entry is the right operand. After 2 + it still reads
            // "2", so = gives 4.
            var operand = !string.IsNullOrEmpty(_pending) ? Current() : _lastOperand;
            double result;
            if (!TryCompute(_accumulator, operand, op, out result)) return;
            _lastOperator = op; _lastOperand = operand; _accumulator = result; _pending = null;
            _entry = Format(result); _fresh = true;
            HintText.Text = string.Empty;
            Refresh();
        }

        private void Unary(double value)
        {
            _entry = Format(value); _fresh = true; _unaryResult = true;
            Refresh();
        }

        /// <summary>
        /// Returns false, with result 0, for a zero divisor or an unknown operator; only the
        /// zero-divisor cases warn.
        /// </summary>
        private bool TryCompute(double left, double right, string op, out double result)
        {
            result = 0;
            switch (op)
            {
                case "+": result = left + right; return true;
                case "-": result = left - right; return true;
                case "*": result = left * right; return true;
                case "/":
                    if (right == 0) { Warn("除数不能为 0。"); return false; }
                    result = left / right;
                    return true;
                case "%":
                    if (right == 0) { Warn("取余的除数不能为 0。"); return false; }
                    // Truncated remainder, so the sign follows the left operand: -7 % 3 gives -7 -
                    // (-2 × 3) = -1.
                    result = left - Math.Truncate(left / right) * right;
                    return true;
                default: return false;
            }
        }

        private double Current()
        {
            double value;
            return double.TryParse(_entry, out value) ? value : 0;
        }

        private void Refresh() => Display.Text = _entry;

        private static string Format(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "错误";
            // Rounding to 10 decimals hides binary drift, so 0.1 + 0.2 shows 0.3. After rounding,
            // the 1e-12 check only catches zeros, and it turns -0 into 0.
            var rounded = Math.Round(value, 10);
            if (Math.Abs(rounded) < 1e-12) rounded = 0;
            return rounded.ToString("0.##########");
        }

        private static string OperatorText(string op)
        {
            // Maps operators to their display symbols for the hint; an unknown operator is
            // returned unchanged.
            switch (op) { case "+": return "+"; case "-": return "−"; case "*": return "×"; case "/": return "÷"; case "%": return "取余"; default: return op; }
        }

        private void Warn(string message) => MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
