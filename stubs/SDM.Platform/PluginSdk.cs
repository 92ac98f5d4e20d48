// Stand-in for the SDM plug-in SDK: runtime participants, registration helpers, settings views,
// configuration snapshots and simulation flags.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK
{
    /// <summary>随宿主启动与停止的运行时参与者。</summary>
    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }

    /// <summary>运行时参与者描述。</summary>
    public sealed class RuntimeParticipantDescriptor(string id, string displayName, IReadOnlyList<string> dependencies)
    {
        public string Id { get; } = id;

        public string DisplayName { get; } = displayName;

        public IReadOnlyList<string> Dependencies { get; } = dependencies;
    }

    /// <summary>设置页定义。</summary>
    public sealed class SettingViewDef
    {
        public string SettingId { get; init; } = string.Empty;

        public string SettingName { get; init; } = string.Empty;

        public string SectionId { get; init; } = string.Empty;

        public string Icon { get; init; } = string.Empty;

        public int Order { get; init; }

        public OperationMode MinOperationMode { get; init; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute;

    /// <summary>宿主枚举的设置页注册。</summary>
    public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> Factory);

    public static class ServiceCollectionRegistrationExtensions
    {
        /// <summary>TService 解析为同一个 TImpl 单例。</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService =>
            services.AddSingleton<TService>(sp => sp.GetRequiredService<TImpl>());

        /// <summary>按键把 TService 解析为同一个 TImpl 单例。</summary>
        public static IServiceCollection AddKeyedSingletonAlias<TService, TImpl>(this IServiceCollection services, object key)
            where TService : class
            where TImpl : class, TService =>
            services.AddKeyedSingleton<TService>(key, (sp, _) => sp.GetRequiredService<TImpl>());

        /// <summary>登记一个设置页，视图由宿主在打开时创建。</summary>
        public static IServiceCollection RegisterSettingView(this IServiceCollection services, SettingViewDef def,
            Func<IServiceProvider, object> factory) =>
            services.AddSingleton(new SettingViewRegistration(def, factory));
    }
}

namespace SDM.Plugin.SDK.Behavior
{
    public enum ConfigurationSnapshotDomain
    {
        Vision
    }

    public sealed record ConfigurationSnapshotRef(
        ConfigurationSnapshotDomain Domain,
        string Id,
        string ContentHash,
        string SchemaVersion);

    public sealed record ConfigurationSnapshotCandidate(ConfigurationSnapshotRef Reference, IReadOnlyList<string> Warnings);

    /// <summary>某一配置域的快照提供者。</summary>
    public interface IConfigurationSnapshotProvider
    {
        ConfigurationSnapshotDomain Domain { get; }

        ConfigurationSnapshotCandidate Capture();
    }
}

namespace SDM.Plugin.SDK.Diagnostics
{
    /// <summary>标明实现是否为仿真。</summary>
    public interface ISimulationAware
    {
        bool IsSimulated { get; }

        string SimulationReason { get; }
    }
}
