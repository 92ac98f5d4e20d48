// Stand-in for the SDM image codec; decoding is handed on to SixLabors.ImageSharp 2.1.13.
using SDM.Vision.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SDM.Vision.Algorithms.ImageProcessing;

/// <summary>把图像文件解码为 8 位灰度或 Bgr24 的 CapturedImage，行间无填充。</summary>
public sealed class ManagedImageCodec
{
    /// <summary>解码 .bmp .jpg .jpeg .png .tif .tiff；无法解码时抛出异常。</summary>
    public async Task<CapturedImage> LoadAsync(string path, CancellationToken ct)
    {
        using var image = await Image.LoadAsync<Rgb24>(path, ct).ConfigureAwait(false);
        var pixelCount = image.Width * image.Height;
        var rgb = new byte[pixelCount * 3];
        image.CopyPixelDataTo(rgb);

        var isGray = true;
        for (var i = 0; i < rgb.Length && isGray; i += 3)
            isGray = rgb[i] == rgb[i + 1] && rgb[i] == rgb[i + 2];

        byte[] data;
        if (isGray)
        {
            data = new byte[pixelCount];
            for (var p = 0; p < pixelCount; p++)
                data[p] = rgb[p * 3];
        }
        else
        {
            data = rgb;
            for (var i = 0; i < data.Length; i += 3)
                (data[i], data[i + 2]) = (data[i + 2], data[i]);
        }

        return new CapturedImage
        {
            Data = data,
            Width = image.Width,
            Height = image.Height,
            Channels = isGray ? 1 : 3,
            BitsPerPixel = isGray ? 8 : 24,
            PixelFormat = isGray ? VisionImagePixelFormat.Gray8 : VisionImagePixelFormat.Bgr24,
            SourcePath = path,
            Timestamp = DateTime.Now
        };
    }
}
