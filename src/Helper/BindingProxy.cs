using System.Windows;

namespace solbeto.Helper
{
    /// <summary>
    /// A Freezable placed in Resources receives the inherited DataContext. Elements outside the
    /// visual tree can reach it through a StaticResource and Data.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable needs this to return a new instance of the same type when cloning.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Data.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));
    }
}
