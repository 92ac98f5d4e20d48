/*
 * Wraps a camera for list binding. Its connection and simulation flags are snapshots, updated only
 * when RefreshStatus is called. The simulation reason is read live from the camera but announced
 * only during a refresh. The two option classes are plain immutable label/value pairs for choosing
 * a simulator image source and a folder cache strategy.
 */
using SDM.Plugin.SDK.Diagnostics;
using Plugin.Vision.Camera.Drivers;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Camera.ViewModels;

/// <summary>相机条目显示模型。将相机配置与当前连接状态组合，供列表绑定。</summary>
public class CameraItemViewModel : ObservableObject
{
    private bool _isConnected;
    private bool _isSimulated;

    /// <summary>初始化相机条目快照，并刷新连接与仿真状态。</summary>
    public CameraItemViewModel(ICamera camera)
    {
        Camera = camera;
        // Fills the snapshots immediately so that a new item shows the current state.
        RefreshStatus();
    }

    /// <summary>底层相机实现。</summary>
    public ICamera Camera { get; }

    /// <summary>列表显示名称：SN(ID)。</summary>
    public string DisplayName => $"{Camera.SerialNo} ({Camera.Id})";

    /// <summary>连接状态快照。</summary>
    public bool IsConnected
    {
        get => _isConnected;
        // The setter is private, so only RefreshStatus changes the flag, raising change
        // notification through SetProperty.
        private set => SetProperty(ref _isConnected, value);
    }

    /// <summary>仿真状态快照，用于显示仿真徽标。</summary>
    public bool IsSimulated
    {
        get => _isSimulated;
        private set => SetProperty(ref _isSimulated, value);
    }

    /// <summary>仿真原因。非仿真相机返回空字符串。</summary>
    public string SimulationReason
        => Camera is ISimulationAware simulation && simulation.IsSimulated
            ? simulation.SimulationReason ?? string.Empty
            : string.Empty;

    /// <summary>刷新连接状态和仿真状态快照。</summary>
    public void RefreshStatus()
    {
        IsConnected = Camera.IsConnected;
        // Only cameras that implement ISimulationAware and report themselves simulated get the
        // flag; all others show as real.
        IsSimulated = Camera is ISimulationAware simulation && simulation.IsSimulated;
        // SimulationReason has no backing field, so its change is raised by hand on every refresh.
        OnPropertyChanged(nameof(SimulationReason));
    }
}

/// <summary>仿真图像来源选项。</summary>
public sealed class CameraImageSourceOptionViewModel
{
    /// <summary>初始化仿真图像来源选项快照。</summary>
    public CameraImageSourceOptionViewModel(string displayName, SimulatorImageSourceKind kind)
    {
        DisplayName = displayName;
        Kind = kind;
    }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>图像来源类型。</summary>
    public SimulatorImageSourceKind Kind { get; }
}

/// <summary>文件夹缓存策略选项。</summary>
public sealed class CameraFolderCacheStrategyOptionViewModel
{
    /// <summary>初始化文件夹缓存策略选项快照。</summary>
    public CameraFolderCacheStrategyOptionViewModel(string displayName, SimulatorFolderCacheStrategy strategy)
    {
        DisplayName = displayName;
        Strategy = strategy;
    }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>缓存策略。</summary>
    public SimulatorFolderCacheStrategy Strategy { get; }
}
