/*
 * Resource dictionary that loads its resources from the XAML paired with this class.
 */
namespace EucAppProject.Mobile.Resources.Styles {
    using global::Microsoft.Maui.Controls;

    public partial class DarkTheme : global::Microsoft.Maui.Controls.ResourceDictionary {

        public DarkTheme() {
            // Without this call the dictionary stays empty.
            this.InitializeComponent();
        }
    }
}
