/*
 * Translates one named string property of a framework element each time the element is loaded,
 * reading the current value, passing it through Localizer.Tr and writing the result back. On
 * unload it raises OnDetached and then removes both event subscriptions, so the element is not
 * translated again after it unloads.
 */
using System;
using System.Windows;

namespace Synevan.Shared {
    internal class FrameworkElementHandler:IHandler {
        public event EventHandler OnDetached;
        public string Property { get; private set; }
        public DependencyObject Target { get; private set; }

        public FrameworkElementHandler(FrameworkElement target, string property) {
            this.Property=property;
            this.Target=target;
            target.Loaded+=Target_Loaded;
            target.Unloaded+=Target_Unloaded;
        }
        private void Target_Unloaded(object sender, RoutedEventArgs e) {
            // Listeners are told first, while the handler still holds its Target and Property, so
            // they can use both to find and remove their own record of it.
            OnDetached?.Invoke(this, null);
            var fe = (FrameworkElement)sender;
            fe.Loaded-=Target_Loaded;
            fe.Unloaded-=Target_Unloaded;
        }
        private void Target_Loaded(object sender, RoutedEventArgs e) {
            var value=Target.GetPropertyValue<string>(Property);
            Target.SetPropertyValue(Property, Localizer.Tr(value));
        }
    }
}
