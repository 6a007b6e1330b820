using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Synevan.Shared
{
    public static class TaskExtensions
    {
        /// <summary>Waits for the task and gives its result; a failure is thrown as the task's own exception.</summary>
        public static T WaitData<T>(this Task<T> task)
        {
            // Unlike Result, this throws the task's own exception instead of an
            // AggregateException.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>Loads an image file into a frozen bitmap (the file is not kept open).</summary>
        public static BitmapSource LoadBitmapFile(this string file, ILogger logger)
        {
            if (!File.Exists(file))
            {
                logger.Warn("Image file not found: " + file);
                return null;
            }
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(Path.GetFullPath(file));
            image.EndInit();
            // A frozen image can be used from any thread.
            image.Freeze();
            return image;
        }

        /// <summary>Runs the action on the object's dispatcher after the given milliseconds.</summary>
        public static void SetTimeOut(this DispatcherObject owner, int milliseconds, Action action)
        {
            // The continuation runs on the thread pool, and Exec marshals it to the dispatcher.
            Task.Delay(milliseconds).ContinueWith(t => owner.Exec(action));
        }

        /// <summary>Runs the action on the object's dispatcher.</summary>
        public static void Exec(this DispatcherObject owner, Action action)
        {
            // Invoke blocks until the action has run.
            owner.Dispatcher.Invoke(action);
        }
    }
}
