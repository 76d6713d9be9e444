/*
 * Drives a gauge needle. InternalValue receives the raw reading; once the control has found its
 * enclosing RadialGaugeControl on Loaded, that reading is scaled and limited against the gauge,
 * and Value is animated toward it through one shared storyboard. Each change of Value, including
 * each animated step, updates MinValue and MaxValue. These hold the lowest and highest values seen
 * until ResetMarkers sets them back to NaN. NeedlePointCollection defaults to the same five-point
 * outline that GenerateNeedlePoints builds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GaugesLibrary
{
  /// <summary>
  /// Interaction logic for NeedleControl.xaml
  /// </summary>
  public partial class NeedleControl : UserControl
  {
    public static readonly DependencyProperty MarkerMaximumProperty = DependencyProperty.Register("MarkerMaximum", typeof(bool), typeof(NeedleControl), new PropertyMetadata(true));
    [Category("Gauge")]
    public bool MarkerMaximum
    {
      get { return (bool)GetValue(MarkerMaximumProperty); }
      set { SetValue(MarkerMaximumProperty, value); }
    }

    public static readonly DependencyProperty MarkerMinimumProperty = DependencyProperty.Register("MarkerMinimum", typeof(bool), typeof(NeedleControl), new PropertyMetadata(true));
    [Category("Gauge")]
    public bool MarkerMinimum
    {
      get { return (bool)GetValue(MarkerMinimumProperty); }
      set { SetValue(MarkerMinimumProperty, value); }
    }

    /// <summary>
    /// Value is the property the storyboard animates, so OnValueChanged sees intermediate animated
    /// values as well as final ones.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(NeedleControl), new PropertyMetadata(0.0, OnValueChanged));
    [Category("Gauge")]
    public double Value
    {
      get { return (double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    public static readonly DependencyProperty SecondsPerNeedleFullRevProperty = DependencyProperty.Register("SecondsPerNeedleFullRev", typeof(double), typeof(NeedleControl), new PropertyMetadata(1.0));
    public double SecondsPerNeedleFullRev
    {
      get { return (double)GetValue(SecondsPerNeedleFullRevProperty); }
      set { SetValue(SecondsPerNeedleFullRevProperty, value); }
    }

    /// <summary>
    /// Setting InternalValue starts an animation of Value rather than changing Value immediately;
    /// NaN is ignored.
    /// </summary>
    public static readonly DependencyProperty InternalValueProperty = DependencyProperty.Register("InternalValue", typeof(double), typeof(NeedleControl), new PropertyMetadata(0.0, OnInternalValueChanged));
    public double InternalValue
    {
      get { return (double)GetValue(InternalValueProperty); }
      set { SetValue(InternalValueProperty, value); }
    }

    /// <summary>
    /// NaN means no value has been recorded yet; OnValueChanged treats it as "replace with the next
    /// value".
    /// </summary>
    public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(double), typeof(NeedleControl), new PropertyMetadata(double.NaN));
    public double MaxValue
    {
      get { return (double)GetValue(MaxValueProperty); }
      set { SetValue(MaxValueProperty, value); }
    }

    public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(double), typeof(NeedleControl), new PropertyMetadata(double.NaN));
    public double MinValue
    {
      get { return (double)GetValue(MinValueProperty); }
      set { SetValue(MinValueProperty, value); }
    }

    public static readonly DependencyProperty NeedleEnabledProperty = DependencyProperty.Register("NeedleEnabled", typeof(bool), typeof(NeedleControl), new PropertyMetadata(true));
    [Category("Gauge")]
    public bool NeedleEnabled
    {
      get { return (bool)GetValue(NeedleEnabledProperty); }
      set { SetValue(NeedleEnabledProperty, value); }
    }

    public static readonly DependencyProperty NeedleColor1Property = DependencyProperty.Register("NeedleColor1", typeof(Color), typeof(NeedleControl), new PropertyMetadata(Color.FromRgb(255, 61, 13)));
    [Category("Gauge")]
    public Color NeedleColor1
    {
      get { return (Color)GetValue(NeedleColor1Property); }
      set { SetValue(NeedleColor1Property, value); }
    }

    public static readonly DependencyProperty NeedleColor2Property = DependencyProperty.Register("NeedleColor2", typeof(Color), typeof(NeedleControl), new PropertyMetadata(Color.FromRgb(200, 50, 0)));
    [Category("Gauge")]
    public Color NeedleColor2
    {
      get { return (Color)GetValue(NeedleColor2Property); }
      set { SetValue(NeedleColor2Property, value); }
    }

    public static readonly DependencyProperty NeedlePointCollectionProperty = DependencyProperty.Register("NeedlePointCollection", typeof(PointCollection), typeof(NeedleControl), new PropertyMetadata(PointCollection.Parse("12 12 12 -12 -90 -1.75 -95 0 -90 1.75")));
    [Category("Gauge")]
    public PointCollection NeedlePointCollection
    {
      get { return (PointCollection)GetValue(NeedlePointCollectionProperty); }
      set { SetValue(NeedlePointCollectionProperty, value); }
    }

    public RadialGaugeControl ParentGauge { get; set; }

    /// <summary>
    /// A single storyboard is kept per needle so a new target stops the running animation instead
    /// of competing with it.
    /// </summary>
    Storyboard valueStoryboard = new Storyboard();

    public NeedleControl()
    {
      InitializeComponent();
      // ParentGauge stays null until Loaded, and OnInternalValueChanged does nothing while it is
      // null, so readings set before loading are dropped.
      Loaded += (s, e) => ParentGauge = FindParentGauge(this);
    }

    public void ResetMarkers()
    {
      // With both markers at NaN, the next Value change sets MinValue and MaxValue to that same
      // value.
      MaxValue = double.NaN;
      MinValue = double.NaN;
    }

    static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      NeedleControl nc = d as NeedleControl;
      // Example: with MinValue 10 and MaxValue 40, a new Value of 55 raises MaxValue to 55 and
      // leaves MinValue at 10.
      if (double.IsNaN(nc.MaxValue) | (double)e.NewValue > nc.MaxValue)
      {
        nc.MaxValue = (double)e.NewValue;
      }
      if (double.IsNaN(nc.MinValue) | (double)e.NewValue < nc.MinValue)
      {
        nc.MinValue = (double)e.NewValue;
      }
    }

    static RadialGaugeControl FindParentGauge(DependencyObject d)
    {
      // Keep navigating up the visual tree until you find a node type of RadialGaugeControl
      Visual nav = d as Visual;
      DependencyObject parent = null;
      if (nav != null)
      {
        parent = VisualTreeHelper.GetParent(nav);
        // The comparison is on the exact type, so a control derived from RadialGaugeControl does
        // not stop the walk; reaching the root returns null.
        while (parent != null && parent.GetType() != typeof(RadialGaugeControl))
        {
          parent = VisualTreeHelper.GetParent(parent);
        }
      }
      return parent as RadialGaugeControl;
    }

    static void OnInternalValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (double.IsNaN((double)e.NewValue))
      {
        return;
      }
      NeedleControl nc = d as NeedleControl;
      // Example of the limits below: with ValueScale 10 and range 0 to 100, an InternalValue of 12
      // gives 120, which is cut to 100. A result under ValueMin becomes 0 rather than ValueMin,
      // and IsError overrides both by sending the needle to ValueMin.
      if (nc.ParentGauge != null)
      {
        // Calculate min and max by using parent gauge scale
        double zeroOrActualValue = (double)e.NewValue * nc.ParentGauge.ValueScale;

        // Limit to the range extremes
        zeroOrActualValue = zeroOrActualValue > nc.ParentGauge.ValueMax ? nc.ParentGauge.ValueMax : zeroOrActualValue;
        // Is this less the min value? If so, turn off the needle by setting value zero.
        zeroOrActualValue = zeroOrActualValue < nc.ParentGauge.ValueMin ? 0 : zeroOrActualValue;
        // Are we in error mode?
        zeroOrActualValue = nc.ParentGauge.IsError ? nc.ParentGauge.ValueMin : zeroOrActualValue;

        // Duration is the share of the gauge range to travel, halved, times
        // SecondsPerNeedleFullRev; moving from 0 to 50 on a 0 to 100 gauge with the default 1
        // second takes 50/100/2*1 = 0.25 seconds.
        double seconds = Math.Abs(zeroOrActualValue - nc.Value) / (nc.ParentGauge.ValueMax - nc.ParentGauge.ValueMin) / 2 * nc.SecondsPerNeedleFullRev;

        DoubleAnimation doubleAnimation = new DoubleAnimation();
        doubleAnimation.To = zeroOrActualValue;
        // Value is read before Stop, while it still returns the current animated position, so a
        // new animation starts where the needle is rather than jumping back.
        doubleAnimation.From = nc.Value;
        doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(seconds));
        Storyboard.SetTarget(doubleAnimation, nc);
        Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(ValueProperty));
        // Stopping and clearing first ensures the storyboard holds only the newest animation when
        // it restarts.
        nc.valueStoryboard.Stop();
        nc.valueStoryboard.Children.Clear();
        nc.valueStoryboard.Children.Add(doubleAnimation);
        nc.valueStoryboard.Begin();
      }
    }

    /// <summary>
    /// The duration is whole seconds and no From is set, so the animation starts from the target
    /// property's current value; each call builds its own storyboard and does not stop earlier
    /// ones.
    /// </summary>
    private void AnimateGaugeValue(double toValue, int duration, DependencyObject gaugeControl, PropertyPath propPath)
    {
      var da = new DoubleAnimation();

      da.To = toValue;
      da.Duration = new Duration(TimeSpan.FromSeconds(duration));

      Storyboard.SetTarget(da, gaugeControl);
      Storyboard.SetTargetProperty(da, propPath);

      Storyboard sb = new Storyboard() { Children = { da } };
      sb.Begin();
    }

    void GenerateNeedlePoints()
    {
      // These numbers produce the points (12,12), (12,-12), (-90,-1.75), (-95,0) and (-90,1.75): a
      // 24-unit square head end tapering to a 95-unit tip.
      double needleProportionalHeadSize = 12;
      double needleLength = 90;
      double needleProportionalTailSize = 1.75;
      double needleOverallLength = 95;

      StringBuilder sb = new StringBuilder();
      // Invariant culture keeps "." as the decimal separator, so 1.75 still parses in cultures
      // that use a comma.
      sb.Append(needleProportionalHeadSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append(needleProportionalHeadSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append(needleProportionalHeadSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append("-" + needleProportionalHeadSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append("-" + needleLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append("-" + needleProportionalTailSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append("-" + needleOverallLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      sb.Append("0 ");
      sb.Append("-" + needleLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
      // The last value has no trailing space, ending the ten-number list that Parse reads as five
      // x,y pairs.
      sb.Append(needleProportionalTailSize.ToString(System.Globalization.CultureInfo.InvariantCulture));

      // Build a line up space shuttle like needle shape
      Needle.Points = PointCollection.Parse(sb.ToString());
    }
  }
}
