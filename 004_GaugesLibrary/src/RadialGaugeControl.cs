using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GaugesLibrary
{
  /// <summary>
  /// A radial gauge in which needles sit; it gives each NeedleControl in it its ParentGauge
  /// </summary>
  public class RadialGaugeControl : Grid
  {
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

    public RadialGaugeControl()
    {
      Loaded += RadialGaugeControl_Loaded;
    }

    void RadialGaugeControl_Loaded(object sender, RoutedEventArgs e)
    {
      SetParentGauge(this);
    }

    void SetParentGauge(DependencyObject d)
    {
      // Walk down the visual tree and make this gauge the parent gauge of every needle found
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(d, i);
        NeedleControl nc = child as NeedleControl;
        if (nc != null)
        {
          nc.ParentGauge = this;
        }
        SetParentGauge(child);
      }
    }
  }
}
