// Stand-in for Silverlight's element base types and routed events: no visual tree is drawn here.
using System.Collections.Generic;

namespace System.Windows
{
    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        // The elements named with x:Name in the XAML that this element loaded.
        internal readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public object DataContext { get; set; }

        public object FindName(string name)
        {
            object element;
            return names.TryGetValue(name, out element) ? element : null;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}
