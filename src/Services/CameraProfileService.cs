/*
 * Keeps per-camera parameter profiles in a machine-local document section and pushes them onto
 * cameras. Saves go to an edit session opened at construction. Each save deduplicates and sorts
 * the list, writes it to the section, saves it, and replaces the edit's baseline with what Save
 * returns. Applying reads a separate capture of the active definition, taken once at construction,
 * not the edited list that saves change. Stored profiles are only handed out and taken in as
 * copies, and the edited list is guarded by one lock.
 */
using System;
using System.Linq;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Plugin.Vision.Camera.Drivers;

namespace Plugin.Vision.Camera.Services;

/// <summary>相机方案读写与应用服务。持久保存在机器本地文档，与可移植基线分离。</summary>
[Singleton]
public sealed class CameraProfileService
{
    private readonly IMachineDocument _machineDocument;
    /// <summary>
    /// Replaced after each save so that the next save carries the new baseline.
    /// </summary>
    private MachineDefinitionEdit _edit;
    private readonly CameraProfileDocument _activeDocument;
    private readonly ILogService _logger;
    /// <summary>
    /// Each save reassigns this with the deduplicated, sorted list. After construction it is read
    /// and written only under _gate.
    /// </summary>
    private CameraProfileDocument _document;
    private readonly object _gate = new();

    /// <summary>加载机器本地相机方案集合。</summary>
    public CameraProfileService(IMachineDocument machineDocument, IActiveMachineDefinition active, ILogService logger = null)
    {
        _machineDocument = machineDocument;
        _logger = logger;
        _edit = machineDocument.BeginEdit();
        _document = _edit.Definition.GetSection<CameraProfileDocument>("CameraProfiles");
        // ApplyProfile looks profiles up here, not in _document.
        _activeDocument = active.Capture().GetSection<CameraProfileDocument>("CameraProfiles");
    }

    /// <summary>获取指定相机的方案；不存在时返回 null。</summary>
    public CameraProfile GetProfile(string cameraId)
    {
        if (string.IsNullOrWhiteSpace(cameraId)) return null;
        lock (_gate)
        {
            // Ids compare case-insensitively. The result is a copy, so editing it changes nothing
            // stored until it is passed back to SaveProfile.
            var profile = _document.Profiles.FirstOrDefault(item =>
                string.Equals(item.CameraId, cameraId, StringComparison.OrdinalIgnoreCase));
            return profile == null ? null : Clone(profile);
        }
    }

    /// <summary>从当前相机与驱动状态捕获方案并写入持久存储。</summary>
    public CameraProfile SaveProfile(ICamera camera, string displayName, Guid? defaultCalibrationId = null)
    {
        if (camera == null) throw new ArgumentNullException(nameof(camera));

        var current = camera.GetParams();
        var profile = new CameraProfile
        {
            CameraId = camera.Id,
            SerialNo = camera.SerialNo,
            DisplayName = displayName,
            ExposureUs = current.ExposureUs,
            Gain = current.Gain,
            FrameRate = current.FrameRate,
            RoiOffsetX = current.OffsetX,
            RoiOffsetY = current.OffsetY,
            RoiWidth = current.Width,
            RoiHeight = current.Height,
            TriggerMode = current.TriggerMode,
            TriggerSource = current.TriggerSource,
            TriggerActivation = current.TriggerActivation,
            DefaultCalibrationId = defaultCalibrationId,
            ModifiedAt = DateTime.Now
        };

        // Only simulator cameras carry image-source settings. For other cameras these fields keep
        // their defaults: a null kind and an empty path.
        if (camera is SimulatorCamera simulator)
        {
            profile.SimulatorImageSourceKind = simulator.ImageSourceKind;
            profile.SimulatorImageSourcePath = simulator.ImageSourcePath ?? string.Empty;
            profile.SimulatorFolderCacheStrategy = simulator.FolderCacheStrategy;
            profile.SimulatorFolderCacheWindowSize = simulator.FolderCacheWindowSize;
        }

        // The overload stores its own copy with a fresh ModifiedAt, so the returned instance is
        // separate from the stored one.
        SaveProfile(profile);
        return profile;
    }

    /// <summary>保存或覆盖一个已构造的相机方案。</summary>
    public void SaveProfile(CameraProfile profile)
    {
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        if (string.IsNullOrWhiteSpace(profile.CameraId)) throw new ArgumentException("相机 Id 不能为空。", nameof(profile));

        lock (_gate)
        {
            // A profile with the same Id in any letter case is replaced in place; otherwise the
            // copy is appended.
            var index = _document.Profiles.FindIndex(item =>
                string.Equals(item.CameraId, profile.CameraId, StringComparison.OrdinalIgnoreCase));
            var value = Clone(profile);
            value.ModifiedAt = DateTime.Now;
            if (index >= 0)
                _document.Profiles[index] = value;
            else
                _document.Profiles.Add(value);

            // Called while still holding _gate, so the list rewrite and the save do not interleave
            // with another save or read.
            SaveDocumentUnsafe();
        }
    }

    /// <summary>应用指定相机的方案；没有方案时返回 false。</summary>
    public bool ApplyProfile(ICamera camera)
    {
        if (camera == null) throw new ArgumentNullException(nameof(camera));

        // Returns false when no profile matches, and the camera is left unchanged.
        var profile = _activeDocument.Profiles.FirstOrDefault(item =>
            item.CameraId.Equals(camera.Id, StringComparison.OrdinalIgnoreCase));
        if (profile == null) return false;
        ApplyProfile(camera, profile);
        return true;
    }

    /// <summary>应用所有可管理相机的方案。</summary>
    public void ApplyProfiles(DefaultCameraManager cameraManager)
    {
        if (cameraManager == null) throw new ArgumentNullException(nameof(cameraManager));

        foreach (var camera in cameraManager.GetCameras())
        {
            // Each camera gets its own try, so one failing camera is logged and the rest still
            // receive their profiles.
            try
            {
                ApplyProfile(camera);
            }
            catch (Exception ex)
            {
                // The logger is an optional constructor argument, hence the null-conditional call.
                _logger?.Warn($"[CameraProfile] 应用相机参数失败 cameraId={camera.Id}: {ex.Message}");
            }
        }
    }

    private void SaveDocumentUnsafe()
    {
        // Blank Ids are dropped, and duplicate Ids (compared case-insensitively) keep the later
        // entry. The list is then sorted by DisplayName and Id. For example, "cam1" followed by
        // "CAM1" leaves only the "CAM1" profile.
        _document.Profiles = _document.Profiles
            .Where(item => !string.IsNullOrWhiteSpace(item.CameraId))
            .GroupBy(item => item.CameraId, StringComparer.OrdinalIgnoreCase)
            .Select(group => Clone(group.Last()))
            .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.CameraId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _edit.Definition.SetSection("CameraProfiles", _document);
        // Save returns the new baseline, which the record copy keeps in _edit for the next save.
        _edit = _edit with { Baseline = _machineDocument.Save(_edit) };
    }

    private void ApplyProfile(ICamera camera, CameraProfile profile)
    {
        // Exposure and gain are always written. The other setters return bool, and a refusal is
        // logged as a warning rather than thrown.
        camera.SetExposure(profile.ExposureUs);
        camera.SetGain(profile.Gain);
        // Frame rate is written only when positive, and the ROI only when both width and height
        // are positive.
        if (profile.FrameRate > 0 && !camera.SetFrameRate(profile.FrameRate))
            _logger?.Warn($"[CameraProfile] 相机不支持运行时帧率设置 cameraId={camera.Id}");
        if (profile.RoiWidth > 0 && profile.RoiHeight > 0 &&
            !camera.SetImageRoi(new CameraRoi(profile.RoiOffsetX, profile.RoiOffsetY, profile.RoiWidth, profile.RoiHeight)))
            _logger?.Warn($"[CameraProfile] 相机不支持运行时 ROI 设置 cameraId={camera.Id}");
        if (!camera.SetTriggerMode(new CameraTriggerSettings(
                profile.TriggerMode,
                profile.TriggerSource,
                profile.TriggerActivation)))
            _logger?.Warn($"[CameraProfile] 相机不支持运行时触发设置 cameraId={camera.Id}");

        // Without a stored kind, the simulator's image source is left as is. A blank path is
        // passed as null, and a missing cache strategy keeps the simulator's current one. The
        // window size is at least 1, so 0 becomes 1.
        if (camera is SimulatorCamera simulator && profile.SimulatorImageSourceKind.HasValue)
        {
            simulator.ConfigureImageSource(
                profile.SimulatorImageSourceKind.Value,
                string.IsNullOrWhiteSpace(profile.SimulatorImageSourcePath) ? null : profile.SimulatorImageSourcePath,
                profile.SimulatorFolderCacheStrategy ?? simulator.FolderCacheStrategy,
                Math.Max(1, profile.SimulatorFolderCacheWindowSize));
        }
    }

    /// <summary>
    /// Copies every property into a new instance. Reads, writes and saves all use it, so callers
    /// never hold the stored objects.
    /// </summary>
    private static CameraProfile Clone(CameraProfile source) => new()
    {
        CameraId = source.CameraId,
        SerialNo = source.SerialNo,
        DisplayName = source.DisplayName,
        ExposureUs = source.ExposureUs,
        Gain = source.Gain,
        FrameRate = source.FrameRate,
        RoiOffsetX = source.RoiOffsetX,
        RoiOffsetY = source.RoiOffsetY,
        RoiWidth = source.RoiWidth,
        RoiHeight = source.RoiHeight,
        TriggerMode = source.TriggerMode,
        TriggerSource = source.TriggerSource,
        TriggerActivation = source.TriggerActivation,
        DefaultCalibrationId = source.DefaultCalibrationId,
        SimulatorImageSourceKind = source.SimulatorImageSourceKind,
        SimulatorImageSourcePath = source.SimulatorImageSourcePath,
        SimulatorFolderCacheStrategy = source.SimulatorFolderCacheStrategy,
        SimulatorFolderCacheWindowSize = source.SimulatorFolderCacheWindowSize,
        ModifiedAt = source.ModifiedAt
    };
}
