/*
 * A WPF Grid that holds gauge-wide settings as dependency properties, so they can be bound, styled
 * and animated: a value range from ValueMin to ValueMax (defaults 0 and 100), a ValueScale factor
 * (default 1) and an IsError flag (default false). The Category attribute groups all four under
 * "Gauge" in a designer's property grid.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GaugesLibrary
{
  /// <summary>
  /// A radial gauge in which needles sit; each NeedleControl in it finds it as its ParentGauge
  /// </summary>
  public class RadialGaugeControl : Grid
  {
    /// <summary>
    /// The CLR wrapper below only forwards to GetValue and SetValue, so bindings and styles that
    /// set the property directly never run code placed in it.
    /// </summary>
    public static readonly DependencyProperty ValueScaleProperty = DependencyProperty.Register("ValueScale", typeof(double), typeof(RadialGaugeControl), new PropertyMetadata(1.0));
    [Category("Gauge")]
    public double ValueScale
    {
      get { return (double)GetValue(ValueScaleProperty); }
      set { SetValue(ValueScaleProperty, value); }
    }

    public static readonly DependencyProperty ValueMaxProperty = DependencyProperty.Register("ValueMax", typeof(double), typeof(RadialGaugeControl), new PropertyMetadata(100.0));
    [Category("Gauge")]
    public double ValueMax
    {
      get { return (double)GetValue(ValueMaxProperty); }
      set { SetValue(ValueMaxProperty, value); }
    }

    public static readonly DependencyProperty ValueMinProperty = DependencyProperty.Register("ValueMin", typeof(double), typeof(RadialGaugeControl), new PropertyMetadata(0.0));
    [Category("Gauge")]
    public double ValueMin
    {
      get { return (double)GetValue(ValueMinProperty); }
      set { SetValue(ValueMinProperty, value); }
    }

    public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register("IsError", typeof(bool), typeof(RadialGaugeControl), new PropertyMetadata(false));
    [Category("Gauge")]
    public bool IsError
    {
      get { return (bool)GetValue(IsErrorProperty); }
      set { SetValue(IsErrorProperty, value); }
    }
  }
}
