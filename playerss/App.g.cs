// The build here has no XAML compiler: this is the InitializeComponent that the Silverlight build generates from App.xaml.
namespace playerss {
    using System;
    using System.Windows;

    public partial class App {
        private bool _contentLoaded;

        public void InitializeComponent() {
            if(this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            Application.LoadComponent(this, new Uri("/playerss;component/App.xaml", UriKind.Relative));
        }
    }
}
