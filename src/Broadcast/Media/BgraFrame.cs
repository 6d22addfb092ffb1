namespace LansaLin.Broadcast.Media;

/// <summary>
/// One BGRA picture, rows Stride bytes apart. A class, so frames are compared by reference.
/// </summary>
internal sealed class BgraFrame(int width, int height, int stride, ReadOnlyMemory<byte> pixels)
{
    internal int Width { get; } = width;
    internal int Height { get; } = height;
    internal int Stride { get; } = stride;
    internal ReadOnlyMemory<byte> Pixels { get; } = pixels;
}
