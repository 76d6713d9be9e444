using System.Windows.Controls;

namespace GaugesLibrary
{
  /// <summary>
  /// Interaction logic for RadialTick.xaml
  /// </summary>
  public partial class RadialTick : UserControl
  {
    public RadialTick()
    {
      InitializeComponent();
    }
  }
}
