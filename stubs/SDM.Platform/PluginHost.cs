// Stand-in for the SDM platform host: registers the host's own services, loads one module the way
// the platform does and drives the runtime participants through start and stop.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;

namespace SDM.Hosting;

/// <summary>插件宿主：加载模块并按平台顺序启动、停止运行时参与者。</summary>
public sealed class PluginHost
{
    private readonly ServiceCollectionContainer _container = new();

    /// <summary>在给定路径的机器文件上创建宿主并注册宿主自身的服务。</summary>
    public PluginHost(string machineFilePath)
    {
        var services = _container.Services;
        services.AddSingleton<ILogService, ConsoleLogService>();
        var document = new JsonMachineDocument(machineFilePath);
        services.AddSingleton<IMachineDocument>(document);
        services.AddSingleton<IActiveMachineDefinition>(document);
        services.AddSingleton<DriverRegistry>();
        services.AddSingletonAlias<IDriverRegistry, DriverRegistry>();
        services.AddSingleton<VariableEditor>();
        services.AddSingletonAlias<IVariableEditor, VariableEditor>();
    }

    /// <summary>构建后的服务提供者。</summary>
    public IServiceProvider Services => _container.Provider;

    /// <summary>注册模块类型、构建容器，再初始化模块。</summary>
    public void Load(IModule module)
    {
        module.RegisterTypes(_container);
        _container.Build();
        module.OnInitialized(_container);
    }

    /// <summary>依次初始化、启动全部运行时参与者，再通知应用就绪。</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        var participants = Services.GetServices<ISdmRuntimeParticipant>().ToList();
        foreach (var participant in participants)
            await participant.InitializeAsync(ct).ConfigureAwait(false);
        foreach (var participant in participants)
            await participant.StartAsync(ct).ConfigureAwait(false);
        foreach (var participant in participants)
            await participant.OnApplicationReadyAsync(ct).ConfigureAwait(false);
    }

    /// <summary>停止全部运行时参与者。</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        foreach (var participant in Services.GetServices<ISdmRuntimeParticipant>())
            await participant.StopAsync(ct).ConfigureAwait(false);
    }
}
