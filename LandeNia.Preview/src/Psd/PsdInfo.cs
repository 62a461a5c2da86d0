/*
 * Holds what PsdReader extracts: canvas size, channels, depth, layers, optional JPEG thumbnail.
 */
namespace LandeNia.Preview.Psd;

public sealed record PsdInfo(int Width, int Height, int Channels, int Depth, int LayerCount, byte[]? ThumbnailJpeg);
