// Stand-in for the SDM UI foundation: themed WPF base classes, localization and MVVM helpers.
// Only ThemedWindow and ThemedUserControl touch WPF; the rest stays free of WPF types.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SDM.UI.Foundation
{
    public class ThemedWindow : Window;

    public class ThemedUserControl : UserControl
    {
        /// <summary>沿可视树向上查找第一个 T 类型的祖先（含自身）。</summary>
        protected static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null && current is not T)
                current = VisualTreeHelper.GetParent(current);
            return current as T;
        }
    }
}

namespace SDM.UI.Foundation.Localization
{
    public interface ILocalizationService
    {
        string? GetText(string key, string defaultValue);

        void RegisterResourceProviders(string name, Assembly assembly);
    }

    public static class Loc
    {
        /// <summary>取本地化文本；此替身没有本地化服务，默认文本生效。</summary>
        public static string T(string key, string defaultValue) => defaultValue;
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName!);
            return true;
        }

        /// <summary>差值小于 tolerance 视为相等。</summary>
        protected bool SetProperty(ref double field, double value, double tolerance, string propertyName)
        {
            if (Math.Abs(field - value) < tolerance) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public static class AsyncUi
    {
        /// <summary>在当前上下文启动异步操作；故障只报告，不向外抛出。</summary>
        public static void FireAndForget(Func<Task> operation, string operationName) => _ = RunAsync(operation, operationName);

        private static async Task RunAsync(Func<Task> operation, string operationName)
        {
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[{operationName}] 异步操作失败: {ex}");
            }
        }
    }
}
