/*
 * Numeric spin control holding a double Value. On every set, coercion clamps Value to
 * Minimum..Maximum and rounds it to DecimalCount digits. FormattedValue is the text side: parsed
 * text feeds Value, and each Value change writes the formatted text back, so the two stay in step.
 * Class-level commands bound to the arrow keys step Value by Change. Each change raises the
 * bubbling ValueChanged event with the old and new values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace BelsaTra.GarmeRix {
  public class DoubleUpDown : UserControl
  {
    // Constructor
    public DoubleUpDown()
    {
    }

    #region FormattedValue

    /// <summary>
    /// The default text is double.MinValue formatted once, when the class is initialized, which
    /// matches the default Value.
    /// </summary>
    public static readonly DependencyProperty FormattedValueProperty = DependencyProperty.Register("FormattedValue", typeof(string),
        typeof(DoubleUpDown), new PropertyMetadata(Double.MinValue.ToString(),
          (d, e) => (d as DoubleUpDown).OnFormattedValueChanged()));

    public string FormattedValue
    {
      get { return (string)GetValue(FormattedValueProperty); }
      set { SetValue(FormattedValueProperty, value); }
    }

    /// <summary>
    /// Text that parses becomes Value and goes through coercion. Either way the text is then
    /// replaced by the current Value's formatting. Both parsing and formatting use the current
    /// culture.
    /// </summary>
    private void OnFormattedValueChanged()
    {
      double parsedValue;
      if (Double.TryParse(FormattedValue, out parsedValue))
      {
        // Typing 3.14159 with DecimalCount 2 coerces Value to 3.14. The change callback writes
        // "3.14" back, and the nested callback then finds the same value, so no further change
        // follows.
        this.Value = parsedValue;
        // Coercion may leave Value as it was, and then no change callback rewrites the text.
        UpdateFormattedValue(this.Value);
      }
      else
      {
        // Text that does not parse, such as an empty box, is discarded by writing the current
        // Value's text back.
        UpdateFormattedValue(this.Value);
      }
    }

    protected void UpdateFormattedValue(double newValue)
    {
      // Uses StringFormat, or the general format when StringFormat is null.
      string str = newValue.ToString(this.StringFormat);
      // Setting the same string as before raises no change, which ends the round trip with
      // OnFormattedValueChanged.
      SetValue(FormattedValueProperty, str);
    }

    #endregion

    // Default values
    private const double DefaultMinimumValue = double.MinValue;
    private const double DefaultMaximumValue = double.MaxValue;
    private const double DefaultValue = double.MinValue;
    /// <summary>
    /// Each increase or decrease adds or subtracts this amount before the result is limited by the
    /// bounds.
    /// </summary>
    private const double DefaultChange = 10000000.0;
    
    #region Properties

    #region Value dependency property

    /// <summary>
    /// Binds two-way by default, so edits in the control flow back to a bound source without
    /// setting Mode.
    /// </summary>
    private static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register(
      "Value",
      typeof(double),
      typeof(DoubleUpDown),
      new FrameworkPropertyMetadata(
        DefaultValue,
        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
        OnValueChanged,
        CoerceValue));

    [Category("DoubleUpDown")]
    public double Value
    {
      get { return (double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      DoubleUpDown control = obj as DoubleUpDown;
      if (control != null)
      {
        // Runs only when the coerced value actually differs. It refreshes the text before raising
        // ValueChanged, so handlers see an up-to-date FormattedValue.
        double newValue = (double)args.NewValue;
        double oldValue = (double)args.OldValue;
        control.UpdateFormattedValue(newValue);

        // Create event arguments and raise ValueChanged event
        RoutedPropertyChangedEventArgs<double> e = new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, ValueChangedEvent);
        control.OnValueChanged(e);
      }
    }

    /// <summary>
    /// Overrides can react to changes; calling the base raises the routed event.
    /// </summary>
    protected virtual void OnValueChanged(RoutedPropertyChangedEventArgs<double> e)
    {
        RaiseEvent(e);
    }

    private static double LimitValueByBounds(double newValue, DoubleUpDown control)
    {
      // Clamps first, then rounds. With Minimum 0, Maximum 10 and DecimalCount 2, 12.345 becomes
      // 10 and 3.14159 becomes 3.14. Math.Round throws for a DecimalCount below 0 or above 15.
      newValue = Math.Max(control.Minimum, Math.Min(control.Maximum, newValue));
      newValue = Math.Round(newValue, control.DecimalCount);
      return newValue;
    }

    private static object CoerceValue(DependencyObject obj, object value)
    {
      double newValue = (double)value;
      DoubleUpDown control = obj as DoubleUpDown;
      // Owners that are not a DoubleUpDown get the value back unchanged.
      if (control != null)
      {
        newValue = LimitValueByBounds(newValue, control);
      }
      return newValue;
    }
    #endregion

    #region StringFormat dependency property

    public static readonly DependencyProperty StringFormatProperty =
      DependencyProperty.Register("StringFormat", typeof(string), typeof(DoubleUpDown));

    public string StringFormat
    {
      get { return (string)GetValue(StringFormatProperty); }
      set { SetValue(StringFormatProperty, value); }
    }
    #endregion
    #region DecimalCount dependency property

    /// <summary>
    /// DecimalCount has no callback, so changing it does not re-round the current Value until Value
    /// is set again.
    /// </summary>
    public static readonly DependencyProperty DecimalCountProperty =
      DependencyProperty.Register("DecimalCount", typeof(int), typeof(DoubleUpDown), new PropertyMetadata(2));

    public int DecimalCount
    {
      get { return (int)GetValue(DecimalCountProperty); }
      set { SetValue(DecimalCountProperty, value); }
    }
    #endregion
    #region Minimum dependency property

    /// <summary>
    /// Minimum and Maximum have no callbacks, so changing them does not re-coerce the current
    /// Value; the new bounds apply on the next set.
    /// </summary>
    private static readonly DependencyProperty MinimumValueProperty =
      DependencyProperty.Register("Minimum", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(DefaultMinimumValue));

    [Category("DoubleUpDown")]
    public double Minimum
    {
      get { return (double)GetValue(MinimumValueProperty); }
      set { SetValue(MinimumValueProperty, value); }
    }

    #endregion
    #region Maximum dependency property

    private static readonly DependencyProperty MaximumValueProperty =
      DependencyProperty.Register("Maximum", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(DefaultMaximumValue));

    [Category("DoubleUpDown")]
    public double Maximum
    {
      get { return (double)GetValue(MaximumValueProperty); }
      set { SetValue(MaximumValueProperty, value); }
    }
    #endregion
    #region Change dependency property

    private static readonly DependencyProperty ChangeProperty =
      DependencyProperty.Register("Change", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(DefaultChange));

    [Category("DoubleUpDown")]
    public double Change
    {
      get { return (double)GetValue(ChangeProperty); }
      set { SetValue(ChangeProperty, value); }
    }
    #endregion
    #endregion

    #region IncreaseCommand property

    public static RoutedCommand IncreaseCommand { get; set; }

    protected static void OnIncreaseCommand(object sender, ExecutedRoutedEventArgs e)
    {
      DoubleUpDown control = sender as DoubleUpDown;
      if (control != null)
      {
        control.OnIncrease();
      }
    }

    protected void OnIncrease()
    {
      // Example: Value 95, Change 10 and Maximum 100 give 100.
      Value = LimitValueByBounds(Value + Change, this);
    }

    #endregion
    #region DecreaseCommand property

    public static RoutedCommand DecreaseCommand { get; set; }

    protected static void OnDecreaseCommand(object sender, ExecutedRoutedEventArgs e)
    {
      DoubleUpDown control = sender as DoubleUpDown;
      if (control != null)
      {
        control.OnDecrease();
      }
    }

    protected void OnDecrease()
    {
      Value = LimitValueByBounds(Value - Change, this);
    }

    #endregion

    #region ValueChanged event 

    // Create custom routed event
    private static readonly RoutedEvent ValueChangedEvent =
      EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(DoubleUpDown));

    public event RoutedPropertyChangedEventHandler<double> ValueChanged
    {
      add { AddHandler(ValueChangedEvent, value); }
      remove { RemoveHandler(ValueChangedEvent, value); }
    }

    #endregion

    #region InitializeCommands

    /// <summary>
    /// These class bindings apply to every DoubleUpDown a key event reaches: Up and Right increase,
    /// Down and Left decrease.
    /// </summary>
    private static void InitializeCommands()
    {
      IncreaseCommand = new RoutedCommand("IncreaseCommand", typeof(DoubleUpDown));
      DecreaseCommand = new RoutedCommand("DecreaseCommand", typeof(DoubleUpDown));

      CommandManager.RegisterClassCommandBinding(typeof(DoubleUpDown), new CommandBinding(IncreaseCommand, OnIncreaseCommand));
      CommandManager.RegisterClassCommandBinding(typeof(DoubleUpDown), new CommandBinding(DecreaseCommand, OnDecreaseCommand));
      CommandManager.RegisterClassInputBinding(typeof(DoubleUpDown), new InputBinding(IncreaseCommand, new KeyGesture(Key.Up)));
      CommandManager.RegisterClassInputBinding(typeof(DoubleUpDown), new InputBinding(IncreaseCommand, new KeyGesture(Key.Right)));
      CommandManager.RegisterClassInputBinding(typeof(DoubleUpDown), new InputBinding(DecreaseCommand, new KeyGesture(Key.Down)));
      CommandManager.RegisterClassInputBinding(typeof(DoubleUpDown), new InputBinding(DecreaseCommand, new KeyGesture(Key.Left)));
    }

    #endregion

    // Static Constructor
    static DoubleUpDown()
    {
      // Runs once for the type, so all instances share the commands and their bindings.
      InitializeCommands();
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
    }
  }
}
