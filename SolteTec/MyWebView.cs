using Xamarin.Forms;

namespace SolteTec
{
    public class MyWebView : WebView
    {
        /// <summary>
        /// Registered as a bindable property so XAML and bindings can set it; defaults to 10 when
        /// unassigned.
        /// </summary>
        public static readonly BindableProperty ZoomInLevelProperty = BindableProperty.Create("ZoomInLevel", typeof(int), typeof(MyWebView), 10, propertyChanged: OnZoomInLevelPropertyChanged);

        static void OnZoomInLevelPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }

        public int ZoomInLevel
        {
            set { SetValue(ZoomInLevelProperty, value); }
            get { return (int)GetValue(ZoomInLevelProperty); }
        }
    }
}
