/*
 * Option enums naming an image source kind and a folder caching strategy.
 */
namespace Plugin.Vision.Camera.Drivers;

public enum SimulatorImageSourceKind
{
    DynamicTestPattern,
    SingleFile,
    Folder
}

public enum SimulatorFolderCacheStrategy
{
    OnDemand,
    ReadAheadWindow,
    PreloadAll
}
