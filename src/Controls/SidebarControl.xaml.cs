using System.Windows;
using System.Windows.Controls;

namespace DraroDor.Controls;

/// <summary>
/// The navigation column. Each item's Tag is the section name it raises; MainShellView fills the
/// label texts by name.
/// </summary>
public partial class SidebarControl : UserControl
{
    public event EventHandler<string>? SectionSelected;

    public SidebarControl()
    {
        InitializeComponent();
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section })
            SectionSelected?.Invoke(this, section);
    }
}
