/*
 * Attached properties let XAML localize UI text. Setting Header, Title, Text, Content or ToolTip
 * passes the value through Localizer.Tr and assigns the result to the same-named property of the
 * target through dynamic dispatch. After instead names a property to translate when the element
 * loads. It builds a handler for that element and property and records it in a static map, and the
 * map blocks a second handler for the same pair. The handler removes its entry once it reports
 * detachment, so the element can attach again later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;

namespace Synevan.Shared {
    public static class Tr {
        /// <summary>
        /// The owner type is object and the callback uses dynamic, so any element with a writable
        /// Header property works. An element without one fails at runtime when the value is
        /// assigned. The callback runs on each change of the attached value.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty=DependencyProperty.RegisterAttached(@"Tr.Header"
                                                                                                      , typeof(string)
                                                                                                      , typeof(object)
                                                                                                      , new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => (s as dynamic).Header=Localizer.Tr(a.NewValue as string)));
        /// <summary>
        /// The Set and Get accessors follow the naming pattern XAML uses to find an attached
        /// property, here by the name Header.
        /// </summary>
        public static void SetHeader(DependencyObject element, string value)=>element.SetValue(HeaderProperty, value);
        public static string GetHeader(DependencyObject element)=>(string)element.GetValue(HeaderProperty);
        /// <summary>
        /// Same pattern as Header, assigning the translated value to the target's Title, such as a
        /// window's.
        /// </summary>
        public static readonly DependencyProperty TitleProperty=DependencyProperty.RegisterAttached(@"Tr.Title"
                                                                                                    , typeof(string)
                                                                                                    , typeof(object)
                                                                                                    , new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => (s as dynamic).Title=Localizer.Tr(a.NewValue as string)));
        public static void SetTitle(DependencyObject element, string value)=>element.SetValue(TitleProperty, value);
        public static string GetTitle(DependencyObject element)=>(string)element.GetValue(TitleProperty);

        /// <summary>
        /// Same pattern, assigning the translated value to the target's Text.
        /// </summary>
        public static readonly DependencyProperty TextProperty=DependencyProperty.RegisterAttached(@"Tr.Text"
                                                                                                   , typeof(string)
                                                                                                   , typeof(object)
                                                                                                   , new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => (s as dynamic).Text=Localizer.Tr(a.NewValue as string)));
        private static void OnChanged(object target, string propertyName) {
        }
        public static void SetText(DependencyObject element, string value)=>element.SetValue(TextProperty, value);
        public static string GetText(DependencyObject element)=>(string)element.GetValue(TextProperty);

        /// <summary>
        /// Same pattern, assigning the translated value to the target's Content.
        /// </summary>
        public static readonly DependencyProperty ContentProperty=DependencyProperty.RegisterAttached(@"Tr.Content"
                                                                                                      , typeof(string)
                                                                                                      , typeof(object)
                                                                                                      , new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => (s as dynamic).Content=Localizer.Tr(a.NewValue as string)));
        public static void SetContent(DependencyObject element, string value)=>element.SetValue(ContentProperty, value);
        public static string GetContent(DependencyObject element)=>(string)element.GetValue(ContentProperty);

        /// <summary>
        /// Same pattern, assigning the translated value to the target's ToolTip.
        /// </summary>
        public static readonly DependencyProperty ToolTipProperty=DependencyProperty.RegisterAttached(@"Tr.ToolTip"
                                                                                                      , typeof(string)
                                                                                                      , typeof(object)
                                                                                                      , new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => (s as dynamic).ToolTip=Localizer.Tr(a.NewValue as string)));
        public static void SetToolTip(DependencyObject element, string value)=>element.SetValue(ToolTipProperty, value);
        public static string GetToolTip(DependencyObject element)=>(string)element.GetValue(ToolTipProperty);

        /// <summary>
        /// The value is a property name, such as "Text", and that property's current value is
        /// translated on load. This suits values that come from bindings or other sources and not
        /// from a literal. Only FrameworkElement and FrameworkContentElement targets get a handler.
        /// Changing the value to another name adds a second handler and keeps the first.
        /// </summary>
        public static readonly DependencyProperty After=DependencyProperty.RegisterAttached(@"Tr.After"
                                                                                            , typeof(string)
                                                                                            , typeof(object)
                                                                                            ,  new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.AffectsRender, (s, a) => {
                                                                                                    var property=(string)a.NewValue;
                                                                                                    // HasHandler stops a repeated set from subscribing
                                                                                                    // the element's events twice for the same property.
                                                                                                    if (HasHandler(s, property))return;
                                                                                                    IHandler handler=null;
                                                                                                    if (s is FrameworkElement fe) {
                                                                                                        handler=new FrameworkElementHandler(fe, (string)a.NewValue);
                                                                                                    }else if (s is FrameworkContentElement fce) {
                                                                                                        handler=new FrameworkContentElementHandler(fce, (string)a.NewValue);
                                                                                                    }
                                                                                                    if (handler!=null) {
                                                                                                        AddHandler(s, handler);
                                                                                                    }
                                                                                                }));
        public static void SetAfter(DependencyObject element, string value)=>element.SetValue(After, value);
        public static string GetAfter(DependencyObject element)=>(string)element.GetValue(After);

        /// <summary>
        /// Keyed by element and then by property name. The map holds strong references to elements
        /// until their handlers detach.
        /// </summary>
        private static Dictionary<DependencyObject, Dictionary<string, IHandler>> _handlers=new Dictionary<DependencyObject, Dictionary<string, IHandler>>();
        private static bool HasHandler(DependencyObject obj, string property) {
            return _handlers.ContainsKey(obj)&&_handlers[obj].ContainsKey(property);
        }
        private static void AddHandler(DependencyObject obj, IHandler handler) {
            if (!_handlers.ContainsKey(obj)) {
                _handlers[obj]=new Dictionary<string, IHandler>();
            }
            _handlers[obj][handler.Property]=handler;
            handler.OnDetached+=Handler_OnDetached;
        }
        /// <summary>
        /// Once an element's last handler detaches, the element's whole entry is dropped, so the
        /// map no longer references it.
        /// </summary>
        private static void Handler_OnDetached(object sender, EventArgs e) {
            var handler=(IHandler)sender;
            handler.OnDetached-=Handler_OnDetached;
            _handlers[handler.Target].Remove(handler.Property);
            if (_handlers[handler.Target].Count==0) {
                _handlers.Remove(handler.Target);
            }
        }
    }
}
