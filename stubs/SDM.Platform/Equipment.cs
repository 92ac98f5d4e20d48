// Stand-in for the SDM equipment and variable services: driver base, driver registry and variable editor.
namespace SDM.Equipment.States
{
    public enum DriverStatus
    {
        Stopped,
        Connected
    }
}

namespace SDM.Equipment.Operation
{
    public enum OperationMode
    {
        Debugging
    }
}

namespace SDM.Equipment.Models
{
    using SDM.Equipment.States;

    /// <summary>设备驱动基类。</summary>
    public abstract class DriverBase(string category, string id)
    {
        public string Category { get; } = category;

        public string Id { get; } = id;

        public DriverStatus Status { get; private set; }

        public virtual bool IsAvailable => Status == DriverStatus.Connected;

        protected void SetStatus(DriverStatus status) => Status = status;
    }
}

namespace SDM.Equipment.Abstractions
{
    using SDM.Equipment.Models;

    public interface IDriverRegistry
    {
        /// <summary>注册驱动；Id 已存在时抛出 InvalidOperationException。</summary>
        void Register(DriverBase driver);
    }

    /// <summary>按 Id 保存驱动的注册表。</summary>
    public sealed class DriverRegistry : IDriverRegistry
    {
        private readonly Dictionary<string, DriverBase> _drivers = new();

        public IReadOnlyList<DriverBase> Drivers
        {
            get
            {
                lock (_drivers)
                    return _drivers.Values.ToList();
            }
        }

        public void Register(DriverBase driver)
        {
            lock (_drivers)
            {
                if (!_drivers.TryAdd(driver.Id, driver))
                    throw new InvalidOperationException($"驱动 '{driver.Id}' 已注册。");
            }
        }
    }
}

namespace SDM.Variable.Abstractions
{
    public interface IVariableEditor
    {
        void RegisterPrefix(string prefix, string ownerId);
    }

    /// <summary>记录变量前缀归属的变量编辑器。</summary>
    public sealed class VariableEditor : IVariableEditor
    {
        private readonly Dictionary<string, string> _prefixes = new();

        public IReadOnlyDictionary<string, string> Prefixes => _prefixes;

        public void RegisterPrefix(string prefix, string ownerId) => _prefixes[prefix] = ownerId;
    }
}
