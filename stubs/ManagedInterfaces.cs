// Stand-in for the maker's ManagedInterfaces and Utils libraries (not served by any registry):
// only the members that BelsaTra.GarmeRix calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;

namespace ManagedInterfaces
{
    /// <summary>
    /// Imitates a few host library types: a tab enumeration, a tree node's parent link, a
    /// delegate-backed command whose change events come from WPF's CommandManager, a ForEach
    /// extension, and a multi-value converter whose ConvertBack throws.
    /// </summary>
    public enum TormeraTabs
    {
        AT_MEDIA,
        AT_MULTIPLE_DOWNLOAD
    }

    /// <summary>
    /// Implemented by the host's tree items.
    /// </summary>
    public interface ITreeNode
    {
        ITreeNode Parent { get; }
    }

    /// <summary>
    /// A command over delegates that it holds strongly; CanExecuteChanged follows
    /// CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}

namespace Utils
{
    public class BasicMultiConverter : IMultiValueConverter
    {
        private readonly Func<object[], object> convert;

        public BasicMultiConverter(Func<object[], object> convert)
        {
            this.convert = convert;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return convert(values);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
