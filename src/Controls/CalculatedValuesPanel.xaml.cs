/*
 * Code-behind that only loads the panel's XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using dorvonix.Models;

namespace dorvonix.Controls;

public partial class CalculatedValuesPanel : UserControl
{
    public CalculatedValuesPanel()
    {
        InitializeComponent();
    }
}
