/*
 * A text box that edits one number: Value is clamped to Min..Max, rounded to
 * DigitsAfterDecimalPoint and shown in the culture's "N" format. The preview handlers work out the
 * text that each keystroke, Delete, Backspace or Ctrl+V paste would leave, and cancel it when that
 * text would not parse as a double. On losing focus the text is parsed, clamped and written back
 * through Value, whose setter rounds and reformats Text, and the window's send prompt is shown. A
 * tooltip giving the allowed range opens on focus and closes when focus leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF_GUI.Controls
{
    public class UnitTextBox : TextBox
    {
        static UnitTextBox()
        {
            // Points the default style key at this type, so a theme style keyed on UnitTextBox
            // applies instead of the plain TextBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UnitTextBox), new FrameworkPropertyMetadata(typeof(UnitTextBox)));
        }

        public UnitTextBox()
        {
            this.LostFocus += UnitTextBox_LostFocus;
            this.GotFocus += UnitTextBox_isFocus;
            this.PreviewTextInput += UnitTextBox_PreviewTextInput;
            this.PreviewKeyDown += UnitTextBox_PreviewKeyDown;
            // Initialized fires after XAML attributes are applied, so the tooltip reads the final
            // Min and Max rather than the defaults 0 and Double.MaxValue.
            this.Initialized += LoadToolTip;
            // Value and DigitsAfterDecimalPoint still hold their defaults here, so Text starts as
            // 0 with two decimals, e.g. "0.00"; later changes reformat it through the Value
            // setter.
            this.Text = this.FormatNumber(this.Value);
            this.ToolTip = new ToolTip();
        }

        private void LoadToolTip(object sender, EventArgs e)
        {
            ((ToolTip)this.ToolTip).Content = "Value from " + Min + " to " + Max;
        }

        private void UnitTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only plain spaces are stripped; an all-space text counts as empty, and the shown
            // number is then restored from Value.
            string trimmedText = RemoveWhiteSpaces(this.Text);
            if (string.IsNullOrEmpty(trimmedText))
            {
                this.Text = this.FormatNumber(this.Value);
            }
            else
            {
                double number = double.Parse(trimmedText); // Nothing but numbers

                // Clamp, then store through the Value setter, which rounds and reformats. Example
                // with Min 0, Max 10 and two digits: "12.345" gives Min(12.345, 10) = 10, then
                // Max(10, 0) = 10, so Text becomes "10.00".
                this.Value = Math.Max(Math.Min(number, this.Max), this.Min);
                // Shows the send prompt on every committed edit, even when the number did not
                // change.
                Program.SetUseSend();
            }
            this.Dispatcher.BeginInvoke(new Action(() => ((ToolTip)this.ToolTip).IsOpen = false));
        }

        private void UnitTextBox_isFocus(object sender, RoutedEventArgs e)
        {
            // Opens the range tooltip each time the box gets focus; LostFocus closes it again.
            this.Dispatcher.BeginInvoke(new Action(() => ((ToolTip)this.ToolTip).IsOpen = true));
        }

        private void UnitTextBox_PreviewTextInput(object sender, TextCompositionEventArgs eventArgs)
        {
            double number;
            // Checks the text as it would read after this input replaces the selection; if that
            // would not parse as a double in the current culture, the input is swallowed. Example:
            // "12.5" with the caret after "12" and "a" typed predicts "12a.5", which fails.
            eventArgs.Handled = !double.TryParse(CombineText((TextBox)sender, eventArgs.Text), out number);
        }

        private string CombineText(TextBox textBox, string newText)
        {
            // Text before the selection, then the new text, then the text after the selection;
            // with nothing selected this is a plain insert at the caret.
            return textBox.Text.Substring(0, textBox.SelectionStart) +
                newText +
                textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
        }

        private void UnitTextBox_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
        {
            TextBox textBox = (TextBox)sender;
            string text = textBox.Text;

            // Only Delete, Backspace and Ctrl+V change the predicted text; any other key is
            // checked against the current text unchanged.
            switch (eventArgs.Key)
            {
                case Key.Delete:
                    // Delete with the caret at the end and nothing selected leaves the predicted
                    // text unchanged.
                    if (textBox.SelectionStart != textBox.Text.Length || textBox.SelectionLength != 0)
                    {
                        // With the caret inside the text and nothing selected, Delete removes the
                        // one character after it; otherwise the selection is removed.
                        if (textBox.SelectionLength == 0 && textBox.SelectionStart != textBox.Text.Length)
                            text = text.Remove(textBox.SelectionStart, 1);
                        else
                            text = RemoveSelection(textBox, text);
                    }
                    break;
                case Key.Back:
                    // Backspace at position 0 with no selection changes nothing; with no selection
                    // it removes the character before the caret, e.g. "12.5" with the caret at 3
                    // becomes "125".
                    if (textBox.SelectionStart != 0 || textBox.SelectionLength != 0)
                    {
                        if (textBox.SelectionLength == 0)
                            text = text.Remove(textBox.SelectionStart - 1, 1);
                        else
                            text = RemoveSelection(textBox, text);
                    }
                    break;
                case Key.V:
                    // Modifiers must be exactly Control, so Ctrl+Shift+V does not take this path.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (Clipboard.ContainsText(TextDataFormat.Text) || Clipboard.ContainsText(TextDataFormat.UnicodeText))
                        {
                            // The pasted text replaces the selection, so the selection is removed
                            // first and the clipboard text inserted at SelectionStart.
                            text = RemoveSelection(textBox, text);
                            text = text.Insert(textBox.SelectionStart, Clipboard.GetText());
                        }
                        else
                        {
                            // The clipboard holds no text, so the paste is blocked entirely.
                            eventArgs.Handled = true;
                            return;
                        }
                    }
                    break;
            }

            double number;
            // An empty result counts as "0" and passes the check. No "0" goes before other text:
            // "0,234.50" would pass where ",234.50" fails in LostFocus.
            eventArgs.Handled = !double.TryParse(text.Length == 0 ? "0" : text, out number);
        }

        #region DependencyProperties
        /// <summary>
        /// Registered as attached properties, but read and written on this control through the
        /// accessors below.
        /// </summary>
        public static readonly DependencyProperty UnitProperty = DependencyProperty.RegisterAttached(
            "Unit",
            typeof(string),
            typeof(UnitTextBox),
            new PropertyMetadata(""));

        /// <summary>
        /// Min defaults to 0, so negative entries clamp to 0 unless Min is set.
        /// </summary>
        public static readonly DependencyProperty MinProperty = DependencyProperty.RegisterAttached(
            "Min",
            typeof(Double),
            typeof(UnitTextBox),
            new PropertyMetadata(0.0));

        /// <summary>
        /// Max defaults to Double.MaxValue, which leaves the upper end open.
        /// </summary>
        public static readonly DependencyProperty MaxProperty = DependencyProperty.RegisterAttached(
            "Max",
            typeof(Double),
            typeof(UnitTextBox),
            new PropertyMetadata(Double.MaxValue));

        /// <summary>
        /// Used both for rounding Value and for the "N" format of Text.
        /// </summary>
        public static readonly DependencyProperty DigitsAfterDecimalPointProperty = DependencyProperty.RegisterAttached(
           "DigitsAfterDecimalPoint",
           typeof(int),
           typeof(UnitTextBox),
           new PropertyMetadata(2));

        /// <summary>
        /// Binds two-way by default, so a committed edit flows back to the bound source;
        /// OnValueChanged keeps Text in step with values set through a binding.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
            "Value",
            typeof(Double),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(
                0.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.RegisterAttached(
            "DefaultValue",
            typeof(Double),
            typeof(UnitTextBox),
            new FrameworkPropertyMetadata(0.0));
        #endregion

        #region Accessors
        public string Unit
        {
            get { return (string)this.GetValue(UnitProperty); }
            set { this.SetValue(UnitProperty, value); }
        }

        public double Min
        {
            get { return (double)this.GetValue(MinProperty); }
            set { this.SetValue(MinProperty, value); }
        }

        public double Max
        {
            get { return (double)this.GetValue(MaxProperty); }
            set { this.SetValue(MaxProperty, value); }
        }

        public int DigitsAfterDecimalPoint
        {
            get { return (int)this.GetValue(DigitsAfterDecimalPointProperty); }
            set { this.SetValue(DigitsAfterDecimalPointProperty, value); }
        }

        public double Value
        {
            get { return (double)this.GetValue(ValueProperty); }
            set
            {
                // Rounded before storing, so Value holds no more decimals than
                // DigitsAfterDecimalPoint. A new value raises OnValueChanged, which calls this
                // setter again with the rounded number; when rounding returns the same number,
                // SetValue sees no change and the chain stops.
                this.SetValue(ValueProperty, RoundNumber(value));
                this.Text = FormatNumber(Value);
            }
        }

        public double DefaultValue
        {
            get { return (double)this.GetValue(DefaultValueProperty);  }
            set { this.SetValue(DefaultValueProperty, value); }
        }
        #endregion

        #region MemberMethods
        /// <summary>
        /// Runs for every change of Value, including ones made by a binding or by SetValue
        /// directly, and routes them through the setter so they are rounded and Text is
        /// reformatted.
        /// </summary>
        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs eventArgs)
        {
            UnitTextBox textBox = (UnitTextBox)d;
            textBox.Value = (double)eventArgs.NewValue;
        }

        private string FormatNumber(double number)
        {
            // "N" uses the current culture with group separators, e.g. 1234.5 with two digits
            // gives "1,234.50" in an English culture; LostFocus and the preview checks parse it
            // back with the same culture.
            return number.ToString("N" + this.DigitsAfterDecimalPoint);
        }

        private double RoundNumber(double number)
        {
            // Midpoints go away from zero: 0.125 with two digits becomes 0.13, and -0.125 becomes
            // -0.13.
            return Math.Round(number, DigitsAfterDecimalPoint, MidpointRounding.AwayFromZero);
        }

        private static string RemoveSelection(TextBox textBox, string text)
        {
            return text.Remove(textBox.SelectionStart, textBox.SelectionLength);
        }

        private static string RemoveWhiteSpaces(string text)
        {
            return text.Replace(" ", "");
        }
        #endregion
    }
}
