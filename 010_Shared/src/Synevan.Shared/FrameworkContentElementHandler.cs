using System;
using System.Windows;

namespace Synevan.Shared
{
    internal class FrameworkContentElementHandler : IHandler
    {
        public string Property { get; private set; }
        public DependencyObject Target { get; private set; }

        public FrameworkContentElementHandler(FrameworkContentElement target, string property)
        {
            Property = property;
            Target = target;
            target.Loaded += Target_Loaded;
            target.Unloaded += Target_Unloaded;
        }

        /// <summary>
        /// Raises OnDetached with null args, then unsubscribes both handlers. An element that is
        /// loaded again is not translated again.
        /// </summary>
        private void Target_Unloaded(object sender, RoutedEventArgs e)
        {
            OnDetached?.Invoke(this, null);
            var control = (FrameworkContentElement)sender;
            control.Loaded -= Target_Loaded;
            control.Unloaded -= Target_Unloaded;
        }

        public event EventHandler OnDetached;

        private void Target_Loaded(object sender, RoutedEventArgs e)
        {
            // On load the property's current string is replaced by its Tr() result.
            var value = Target.GetPropertyValue<string>(Property);
            Target.SetPropertyValue(Property, value.Tr());
        }
    }
}
