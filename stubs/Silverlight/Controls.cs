// Stand-in for Silverlight's System.Windows.Controls elements that this project uses. No layout or
// rendering runs here, so sizes and position are plain values that whoever hosts the element sets.
namespace System.Windows.Controls
{
    public class MediaElement : FrameworkElement
    {
        public TimeSpan Position { get; set; }
        public double ActualHeight { get; set; }
        public double ActualWidth { get; set; }
    }

    // A child element written inside a UserControl in XAML becomes its Content.
    public class UserControl : FrameworkElement
    {
        public UIElement Content { get; set; }
    }

    public class Grid : FrameworkElement
    {
    }
}
