// The build here has no XAML compiler: this is the InitializeComponent that the Silverlight build generates from MainPage.xaml.
namespace playerss {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class MainPage {
        internal Grid LayoutRoot;
        private bool _contentLoaded;

        public void InitializeComponent() {
            if(this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            Application.LoadComponent(this, new Uri("/playerss;component/MainPage.xaml", UriKind.Relative));
            this.LayoutRoot = (Grid) this.FindName("LayoutRoot");
        }
    }
}
