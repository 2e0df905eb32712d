// Stand-in for the maker's BelsaTra.Utils library (not served by any registry): only the members
// that BelsaTra.GarmeRix calls, besides GUIUtils.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;

namespace BelsaTra.Utils
{
    /// <summary>
    /// Times its scope and writes the elapsed milliseconds at Debug to the logger "Hpc".
    /// </summary>
    public class HpcHelperNET : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("Hpc");
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public HpcHelperNET(string name)
        {
            this.name = name;
        }

        public void Dispose()
        {
            stopwatch.Stop();
            log.Debug($"{name}: {stopwatch.Elapsed.TotalMilliseconds} ms");
        }
    }

    public static class UIDispatcher
    {
        public static void BeginInvoke(DispatcherPriority priority, Action action)
        {
            (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(priority, action);
        }
    }

    public static class DelayHelper
    {
        /// <summary>
        /// Runs the action once, after the delay, on the calling thread's dispatcher.
        /// </summary>
        public static void Delay(int milliseconds, Action action)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }
    }

    public static class WpfDebuggingUtils
    {
        public static string GetName(UIElement element)
        {
            return (element as FrameworkElement)?.Name ?? "";
        }

        public static string ToStringDetailed(FrameworkElement element)
        {
            if (element == null)
            {
                return "null";
            }
            return $"{element.GetType().Name} '{element.Name}' actual {element.ActualWidth}x{element.ActualHeight} desired {element.DesiredSize}";
        }
    }

    public static class DebugUtil
    {
        /// <summary>
        /// Raised by the host; layout tracing starts at 2.
        /// </summary>
        public static int TRACING_LEVEL = 0;
    }

    public enum LogLevels
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public class Logger
    {
        private static readonly Logger instance = new Logger();
        private readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public static Logger Instance()
        {
            return instance;
        }

        public void WriteLog(LogLevels level, string message)
        {
            switch (level)
            {
                case LogLevels.Debug: log.Debug(message); break;
                case LogLevels.Info: log.Info(message); break;
                case LogLevels.Warning: log.Warn(message); break;
                default: log.Error(message); break;
            }
        }
    }

    public static class Win32Structures
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }
    }

    public static class User32
    {
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out Win32Structures.POINT point);
    }

    public static class GenericTypeHelper
    {
        /// <summary>
        /// Whether the type or one of its bases is a form of the generic definition, such as List&lt;&gt;.
        /// </summary>
        public static bool IsType(Type type, Type genericDefinition)
        {
            return GetGenericTypeArguments(type, genericDefinition) != null;
        }

        public static Type[] GetGenericTypeArguments(Type type, Type genericDefinition)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == genericDefinition)
                {
                    return current.GetGenericArguments();
                }
            }
            return null;
        }
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> source) where T : class
        {
            return source.Where(item => item != null);
        }
    }

    /// <summary>
    /// Implemented by the host's collections that can replace all their items at once.
    /// </summary>
    public interface IRangeCollection
    {
        void SetAll(IEnumerable items);
    }

    /// <summary>
    /// A list of images, fillable in XAML.
    /// </summary>
    public class ImageList : List<ImageSource>
    {
        public ImageSource GetIcon(int index)
        {
            return index >= 0 && index < Count ? this[index] : null;
        }

        public int IconCount()
        {
            return Count;
        }
    }
}
