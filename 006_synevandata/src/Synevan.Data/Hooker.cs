using System;

namespace Synevan.Data
{
    /// <summary>
    /// Hooking service.
    /// </summary>
    public class Hooker
    {
        /// <summary>
        /// Hook item representation.
        /// </summary>
        public class HookItem : EventArgs
        {
            /// <summary>
            /// Gets/sets tag.
            /// </summary>
            public string Tag { get; set; }

            /// <summary>
            /// Gets/sets text.
            /// </summary>
            public object Text { get; set; }

            /// <summary>
            /// Gets/sets timestamp.
            /// </summary>
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// Gets/sets stack call.
            /// </summary>
            public string CallStack { get; set; }

            /// <summary>
            /// Gets/sets output
            /// </summary>
            public object Out { get; set; }
        }

        /// <summary>
        /// Occurs when hooker writes to log.
        /// </summary>
        public static event EventHandler<HookItem> OnWriteLine;

        /// <summary>
        /// Occurs when hook item is emitted.
        /// </summary>
        public static event EventHandler<HookItem> OnEnter;

        /// <summary>
        /// Traces to hooker.
        /// </summary>
        public static void Trace(object data)
        {
            WriteLine("Trace", data);
        }

        /// <summary>
        /// Writes line to hooker. Adds description tag for data.
        /// </summary>
        /// <param name="tag">Description tag.</param>
        /// <param name="data">Data.</param>
        public static void WriteLine(string tag, object data)
        {
            // Handlers receive a null sender. With no subscriber the call does nothing, and no
            // item is built.
            if (OnWriteLine != null)
                OnWriteLine(null, new HookItem
                {
                    Tag = tag,
                    Text = data,
                    Timestamp = DateTime.Now,
                    CallStack = Environment.StackTrace
                });
        }


        /// <summary>
        /// Emits hook item.
        /// </summary>
        /// <param name="tag">Tag.</param>
        /// <param name="data">Data.</param>
        public static void Enter(string tag, object data)
        {
            if (OnEnter != null)
                OnEnter(null, new HookItem
                {
                    Tag = tag,
                    Text = data,
                    Timestamp = DateTime.Now,
                    CallStack = Environment.StackTrace
                });
        }

        /// <summary>
        /// Emits and get back hook item.
        /// </summary>
        public static object EnterGet(string tag, object data)
        {
            // The item is built before the subscriber check, so Out stays null when nobody handles
            // OnEnter.
            var item = new HookItem
            {
                Tag = tag,
                Text = data,
                Timestamp = DateTime.Now,
                CallStack = Environment.StackTrace
            };
            // A handler returns a value by setting item.Out. With several handlers, the last one
            // to set it wins.
            if (OnEnter != null)
                OnEnter(null, item);
            return item.Out;
        }

        /// <summary>
        /// Emits and get back hook item.
        /// </summary>
        public static T EnterGet<T>(string tag, object data)
        {
            // The conversion is resolved at runtime. If Out is null and T is a non-nullable value
            // type, or Out is of an incompatible type, it throws instead of returning a default.
            return (dynamic)EnterGet(tag, data);
        }

        /// <summary>
        /// Mosek namespace provider.
        /// </summary>
        public class Mosek
        {
            /// <summary>
            /// Writes line to mosek hooker service.
            /// </summary>
            public static void WriteLine(object data)
            {
                // This is the same as WriteLine with the fixed tag "mosek", so it reaches
                // OnWriteLine subscribers.
                Hooker.WriteLine("mosek", data);
            }
        }
    }
}
