// Stand-in for the SDM platform's core services (logging, file dialogs, failure log gating).
namespace SDM.Core.Abstractions
{
    /// <summary>日志服务。</summary>
    public interface ILogService
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception);
    }

    /// <summary>文件对话框服务。</summary>
    public interface IFileDialogService
    {
        string[]? ShowOpenFileDialog(string title, string filter, string? initialPath);

        string? ShowFolderBrowser(string title, string? initialPath);
    }

    /// <summary>写到控制台的日志服务。</summary>
    public sealed class ConsoleLogService : ILogService
    {
        public void Debug(string message) => Write("DBG", message);

        public void Info(string message) => Write("INF", message);

        public void Warn(string message) => Write("WRN", message);

        public void Error(string message, Exception exception) => Write("ERR", message + Environment.NewLine + exception);

        private static void Write(string level, string message) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }
}

namespace SDM.Core.Diagnostics
{
    /// <summary>按键抑制重复失败日志，并在恢复时报告抑制条数。</summary>
    public sealed class FailureLogGate
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, (string Message, int Suppressed)> _failures = new();

        /// <summary>同一键首次出现某条消息时返回 true；同一消息重复时返回 false 并计为抑制。</summary>
        public bool ShouldLog(string message, string key)
        {
            lock (_gate)
            {
                if (_failures.TryGetValue(key, out var failure) && failure.Message == message)
                {
                    _failures[key] = (message, failure.Suppressed + 1);
                    return false;
                }

                _failures[key] = (message, failure.Suppressed);
                return true;
            }
        }

        /// <summary>该键曾记录失败时返回 true 一次，给出抑制条数并忘记该键。</summary>
        public bool Recovered(out int suppressed, string key)
        {
            lock (_gate)
            {
                if (!_failures.Remove(key, out var failure))
                {
                    suppressed = 0;
                    return false;
                }

                suppressed = failure.Suppressed;
                return true;
            }
        }
    }
}
