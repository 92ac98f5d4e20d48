using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Hosting;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Plugin.Vision.Camera.Tests;

/// <summary>A temporary folder for machine files and images, deleted at the end of the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("camera-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, true);
}

internal sealed class RecordingLog : ILogService
{
    public ConcurrentQueue<string> Warnings { get; } = new();

    public void Debug(string message) { }

    public void Info(string message) { }

    public void Warn(string message) => Warnings.Enqueue(message);

    public void Error(string message, Exception exception) => Warnings.Enqueue(message);
}

internal static class TestHosts
{
    /// <summary>Loads CameraModule in PluginHost, as the platform does, without starting it.</summary>
    public static PluginHost Load(string machineFile)
    {
        var host = new PluginHost(machineFile);
        host.Load(new CameraModule());
        return host;
    }

    public static async Task<PluginHost> StartAsync(string machineFile)
    {
        var host = Load(machineFile);
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// A platform without PluginHost's extras: only the log, the machine document and, when given, a
    /// driver registry; the camera participant is initialized and started.
    /// </summary>
    public static async Task<IServiceProvider> StartBareAsync(string machineFile, ILogService log, IDriverRegistry? registry)
    {
        var container = new ServiceCollectionContainer();
        var document = new JsonMachineDocument(machineFile);
        container.Services.AddSingleton(log);
        container.Services.AddSingleton<IMachineDocument>(document);
        container.Services.AddSingleton<IActiveMachineDefinition>(document);
        if (registry != null)
            container.Services.AddSingleton(registry);
        var module = new CameraModule();
        module.RegisterTypes(container);
        var provider = container.Build();
        module.OnInitialized(container);
        var participant = provider.GetRequiredService<ISdmRuntimeParticipant>();
        await participant.InitializeAsync(CancellationToken.None);
        await participant.StartAsync(CancellationToken.None);
        return provider;
    }
}

internal static class Images
{
    /// <summary>Writes a gray image of the given size; its pixels are (x + y) % 256.</summary>
    public static void WriteGray(string path, int width, int height)
    {
        using var image = new Image<L8>(width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            image[x, y] = new L8((byte)(x + y));
        image.Save(path);
    }
}
