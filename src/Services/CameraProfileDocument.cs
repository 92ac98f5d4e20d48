using System.Collections.Generic;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Plugin.Vision.Camera.Drivers;

namespace Plugin.Vision.Camera.Services;

/// <summary>持久保存在机器文档中的相机方案集合。</summary>
public sealed class CameraProfileDocument
{
    /// <summary>相机方案列表。</summary>
    public List<CameraProfile> Profiles { get; set; } = new();
}
