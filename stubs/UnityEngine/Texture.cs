// Stand-in for Unity's textures and image decoding (UnityEngine.ImageConversionModule): a texture holds its size,
// which LoadImage takes from a PNG's header. No pixels are kept.
using System.Buffers.Binary;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Repeat, Clamp }

public enum FilterMode { Point, Bilinear, Trilinear }

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

    public void Compress(bool highQuality) { }
}

public static class ImageConversion
{
    /// <summary>Replaces the texture with the image; false for anything that isn't a PNG.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        if (!TryReadPngSize(data, out int width, out int height)) return false;
        (tex.width, tex.height) = (width, height);
        return true;
    }

    internal static bool TryReadPngSize(byte[] data, out int width, out int height)
    {
        byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        bool png = data != null && data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(signature) && data.AsSpan(12, 4).SequenceEqual("IHDR"u8);
        width = png ? BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)) : 0;
        height = png ? BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)) : 0;
        return png && width > 0 && height > 0;
    }
}
