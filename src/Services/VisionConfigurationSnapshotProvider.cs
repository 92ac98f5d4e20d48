/*
 * Reports the Vision configuration snapshot as the active machine definition's content hash.
 */
using System;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Vision.Camera.Services;

/// <summary>
/// 以当前 Definition 内容哈希构成视觉配置快照。
/// </summary>
[Singleton<IConfigurationSnapshotProvider>]
internal sealed class VisionConfigurationSnapshotProvider(IActiveMachineDefinition definition)
    : IConfigurationSnapshotProvider
{
    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.Vision;

    public ConfigurationSnapshotCandidate Capture()
    {
        // The same hash fills both reference slots, and no extra entries are listed.
        var reference = definition.Version.ContentHash;
        return new ConfigurationSnapshotCandidate(
            new ConfigurationSnapshotRef(Domain, reference, reference, "2.0"),
            Array.Empty<string>());
    }
}
