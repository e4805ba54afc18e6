/*
 * A text box for editing one 16-bit register value: Value holds the number, and Text shows it
 * formatted with DigitsAfterDecimalPoint decimals. The preview handlers check each keystroke,
 * deletion and paste against the text it would produce and block it unless that text still parses
 * as a ushort. When focus leaves, the text is parsed, clamped into Min..Max and written back to
 * Value. A tooltip stating the range opens on focus and is held open until focus leaves; the focus
 * and tooltip-closing handlers share the toolTip flag for this.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF_GUI.Controls
{
  public class RegisterTextBox : TextBox
  {
    public static readonly DependencyProperty UnitProperty = DependencyProperty.RegisterAttached("Unit",
      typeof(string), typeof(RegisterTextBox), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.NotDataBindable));

    public static readonly DependencyProperty MinProperty = DependencyProperty.RegisterAttached("Min",
      typeof(ushort), typeof(RegisterTextBox), new PropertyMetadata((ushort)0));

    public static readonly DependencyProperty MaxProperty = DependencyProperty.RegisterAttached("Max",
      typeof(ushort), typeof(RegisterTextBox), new PropertyMetadata((ushort)0xFFFF));

    public static readonly DependencyProperty DigitsAfterDecimalPointProperty = DependencyProperty.RegisterAttached("DigitsAfterDecimalPoint",
      typeof(int), typeof(RegisterTextBox), new PropertyMetadata(0));

    /// <summary>
    /// Binds two-way by default, and OnValueChanged keeps Text in step when a bound source changes
    /// the value.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached("Value",
      typeof(ushort), typeof(RegisterTextBox), new FrameworkPropertyMetadata((ushort)0,
        FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.RegisterAttached("DefaultValue",
      typeof(double), typeof(RegisterTextBox), new FrameworkPropertyMetadata((double)0));

    public static readonly DependencyProperty RegisterProperty;
    private bool toolTip;

    public string Unit
    {
      get { return (string)GetValue(UnitProperty); }
      set { SetValue(UnitProperty, value); }
    }

    public ushort Min
    {
      get { return (ushort)GetValue(MinProperty); }
      set { SetValue(MinProperty, value); }
    }

    public ushort Max
    {
      get { return (ushort)GetValue(MaxProperty); }
      set { SetValue(MaxProperty, value); }
    }

    public int DigitsAfterDecimalPoint
    {
      get { return (int)GetValue(DigitsAfterDecimalPointProperty); }
      set { SetValue(DigitsAfterDecimalPointProperty, value); }
    }

    public ushort Value
    {
      get { return (ushort)GetValue(ValueProperty); }
      set
      {
        SetValue(ValueProperty, value);
        // Text is reformatted on every set; for example, 1500 with two decimals shows as
        // "1,500.00" in a culture that groups with commas.
        Text = FormatNumber(Value);
      }
    }

    public double DefaultValue
    {
      get { return (double)GetValue(DefaultValueProperty); }
      set
      {
        SetValue(DefaultValueProperty, value);
      }
    }

    public RegisterTextBox()
    {
      LostFocus += RegisterTextBox_LostFocus;
      PreviewTextInput += RegisterTextBox_PreviewTextInput;
      PreviewKeyDown += RegisterTextBox_PreviewKeyDown;
      // The range text is built on Initialized, after XAML has assigned Min and Max, so the
      // message shows those values and not the defaults.
      Initialized += LoadBindings;
      GotFocus += RegisterTextBox_isFocus;
      ToolTipClosing += ToolTip_Closing;
      ToolTip = new ToolTip()
      {
        IsEnabled = true,
      };

      // The longest possible show duration keeps the tooltip from timing out while the box has
      // focus.
      ToolTipService.SetShowDuration((ToolTip)ToolTip, Int32.MaxValue);
      toolTip = false;
    }

    static RegisterTextBox()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(RegisterTextBox), new FrameworkPropertyMetadata(typeof(RegisterTextBox)));
    }

    private void LoadBindings(object sender, EventArgs e)
    {
      ((ToolTip)ToolTip).Content = "Value from " + Min + " to " + Max;
    }

    /// <summary>
    /// Assigning Value through the wrapper also refreshes Text. Setting a dependency property to
    /// the value it already holds raises no second change, so this runs once per change.
    /// </summary>
    private static void OnValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
      RegisterTextBox textBox = source as RegisterTextBox;
      textBox.Value = (ushort)e.NewValue;
    }

    private void RegisterTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
      string text = RemoveWhiteSpaces(Text);
      // Empty or all-whitespace text leaves Value unchanged and only restores its formatted
      // display.
      if (string.IsNullOrEmpty(text))
      {
        Text = FormatNumber(Value);
      }
      else
      {
        ushort value = (ushort)int.Parse(text, NumberStyles.Number);
        // Clamps into the allowed range; with Min 10 and Max 200, an entry of 250 becomes 200 and
        // an entry of 5 becomes 10.
        value = (ushort)Math.Max(Math.Min(value, Max), Min);
        Value = value;
        // Called only when a non-empty entry has been committed to Value.
        Program.SetUseSend();
      }

      //tooltip
      toolTip = false;
      // Clearing the flag first lets ToolTip_Closing allow the close that is queued here on the
      // dispatcher.
      this.Dispatcher.BeginInvoke(new Action(() => ((ToolTip)this.ToolTip).IsOpen = false));
    }

    private void RegisterTextBox_PreviewTextInput(object sender, TextCompositionEventArgs eventArgs)
    {
      ushort b;
      // Rejects a keystroke when the resulting text is not a ushort, e.g. a '7' typed after
      // "65535", or a minus sign. Group separators and zero decimals, as FormatNumber writes them,
      // are read as LostFocus reads them.
      eventArgs.Handled = !ushort.TryParse(RemoveWhiteSpaces(CombineText((TextBox)sender, eventArgs.Text)), NumberStyles.Number, CultureInfo.CurrentCulture, out b);
    }

    /// <summary>
    /// Builds the text the box would hold once the selection is replaced by the input; "123" with
    /// the caret after "12" and input "5" gives "1253".
    /// </summary>
    private string CombineText(TextBox textBox, string newText)
    {
      return textBox.Text.Substring(0, textBox.SelectionStart) + newText +
             textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
    }

    private void RegisterTextBox_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
      TextBox currentTextBox = (TextBox)sender;
      string text = currentTextBox.Text;
      // Other keys leave the text as it is, so they pass only while the current text still parses.
      switch (eventArgs.Key)
      {
        case Key.Delete:
          // With no selection, Delete removes the character after the caret. At the end of the
          // text, the zero-length selection is removed instead, which changes nothing.
          if (currentTextBox.SelectionLength == 0 && currentTextBox.SelectionStart != currentTextBox.Text.Length)
          {
            text = text.Remove(currentTextBox.SelectionStart, 1);
          }
          else
          {
            text = RemoveSelection(currentTextBox, text);
          }
          break;
        case Key.Back:
          // Backspace removes the character before the caret. At position 0 with no selection,
          // nothing is removed.
          if (currentTextBox.SelectionLength == 0 && currentTextBox.SelectionStart != 0)
          {
            text = text.Remove(currentTextBox.SelectionStart - 1, 1);
          }
          else
          {
            text = RemoveSelection(currentTextBox, text);
          }
          break;
        case Key.V:
          if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            // Any selection is dropped first, and the clipboard text is then inserted at the
            // caret, as a paste would do. If the clipboard holds no text, the key is cancelled
            // outright.
            if (Clipboard.ContainsText(TextDataFormat.Text) || Clipboard.ContainsText(TextDataFormat.UnicodeText))
            {
              text = RemoveSelection(currentTextBox, text);
              text = text.Insert(currentTextBox.SelectionStart, Clipboard.GetText());
            }
            else
            {
              eventArgs.Handled = true;
              return;
            }
          }
          break;
      }
      ushort b;
      // An empty result, such as deleting the last digit, counts as "0" and is valid. No "0" goes
      // before other text: "0,500" would pass where ",500" fails in LostFocus.
      eventArgs.Handled = !ushort.TryParse(RemoveWhiteSpaces(text.Length == 0 ? "0" : text), NumberStyles.Number, CultureInfo.CurrentCulture, out b);
    }

    private string FormatNumber(ushort number)
    {
      // Uses the "N" format with the current culture, so the text carries group separators and
      // DigitsAfterDecimalPoint decimals.
      return number.ToString("N" + DigitsAfterDecimalPoint);
    }

    private static string RemoveSelection(TextBox textBox, string text)
    {
      return text.Remove(textBox.SelectionStart, textBox.SelectionLength);
    }

    private static string RemoveWhiteSpaces(string text)
    {
      // Strips every whitespace run, so a space used as a group separator, as in "1 234", reads as
      // "1234".
      return Regex.Replace(text, @"\s+", "");
    }
    private void RegisterTextBox_isFocus(object sender, RoutedEventArgs e)
    {
      ((ToolTip)this.ToolTip).IsEnabled = true;
      ((ToolTip)this.ToolTip).IsOpen = true;
      toolTip = true;
    }


    /// <summary>
    /// Reopens the tooltip whenever it tries to close while the flag set on focus is still true,
    /// keeping the range hint visible until LostFocus clears the flag.
    /// </summary>
    private void ToolTip_Closing(object sender, RoutedEventArgs e)
    {
      if (toolTip)
      {
        ((ToolTip)this.ToolTip).IsEnabled = true;
        ((ToolTip)this.ToolTip).IsOpen = true;
        this.Dispatcher.BeginInvoke(new Action(() => ((ToolTip)this.ToolTip).IsOpen = true));
      }
    }
  }
}
