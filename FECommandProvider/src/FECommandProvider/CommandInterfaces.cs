using System;
using System.Drawing;
using System.Runtime.InteropServices;
using PoomExtensions;

namespace FECommandProvider
{
    /// <summary>
    /// The outlook folder that changed
    /// </summary>
    public enum OutlookFolder
    {
        /// <summary>
        /// Contacts Item
        /// </summary>
        Contacts = 0,
        /// <summary>
        /// Appointments Item
        /// </summary>
        Appointments = 1,
        /// <summary>
        /// Tasks Item
        /// </summary>
        Tasks = 2
    }

    /// <summary>
    /// Flags for disposing a bitmapdata object.
    /// </summary>
    public enum BufferDisposalFlag
    {
        /// <summary>
        /// No disposal
        /// </summary>
        BufferDisposalFlagNone = 0,
        /// <summary>
        /// Free the buffer with GlobalFree
        /// </summary>
        BufferDisposalFlagGlobalFree = 1,
        /// <summary>
        /// Free the buffer with CoTaskMemFree
        /// </summary>
        BufferDisposalFlagCoTaskMemFree = 2,
        /// <summary>
        /// Unmap the view of file when the bitmap is disposed
        /// </summary>
        BufferDisposalFlagUnmapView = 3
    }

    /// <summary>
    /// Bitmap image interface of the imaging library
    /// </summary>
    [ComImport]
    [Guid("327ABDAA-072B-11D3-9D7B-0000F81EF32E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IBitmapImage
    {
        /// <summary>
        /// Methods are called by position in the COM vtable, so they must keep this order and
        /// count, including ones never called; the GUID identifies the interface when it is
        /// queried.
        /// </summary>
        IntPtr GetSize(out Size size);
        IntPtr GetPixelFormatID();
        IntPtr LockBits(Rectangle rect, uint flags, PixelFormatID pixelFormat, IntPtr lockedBitmapData);
        IntPtr UnlockBits(IntPtr lockedBitmapData);
        int GetPalette();
        int SetPalette();
    }

    /// <summary>
    /// Image interface of the imaging library
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    [Guid("327ABDA9-072B-11D3-9D7B-0000F81EF32E")]
    public interface IImage
    {
        /// <summary>
        /// As with IBitmapImage, declaration order defines the vtable slots, so methods must not be
        /// reordered, removed or inserted.
        /// </summary>
        uint GetPhysicalDimension(out Size size);
        uint GetImageInfo(out ImageInfo info);
        uint SetImageFlags(uint flags);
        uint Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr p);
        uint PushIntoSink();
        uint GetThumbnail(uint thumbWidth, uint thumbHeight, out IImage thumbImage);
    }

    /// <summary>
    /// Image information
    /// </summary>
    public struct ImageInfo
    {
        /// <summary>
        /// Field order and types must match the native structure, because GetImageInfo fills it by
        /// memory layout. The four uints take the 16 bytes of a GUID, and Xdpi and Ydpi are 8-byte
        /// doubles.
        /// </summary>
        public uint GuidPart1;
        public uint GuidPart2;
        public uint GuidPart3;
        public uint GuidPart4;
        public PixelFormatID pixelFormat;
        public uint Width;
        public uint Height;
        public uint TileWidth;
        public uint TileHeight;
        public double Xdpi;
        public double Ydpi;
        public uint Flags;
    }

    /// <summary>
    /// Pixel formats of the imaging library
    /// </summary>
    public enum PixelFormatID
    {
        PixelFormatIndexed = 0x00010000,
        PixelFormatGDI = 0x00020000,
        PixelFormatAlpha = 0x00040000,
        PixelFormatPAlpha = 0x00080000,
        PixelFormatExtended = 0x00100000,
        PixelFormatCanonical = 0x00200000,
        PixelFormatUndefined = 0,
        PixelFormatDontCare = 0,
        PixelFormat16bppRGB565 = 0x00000005 | (16 << 8) | PixelFormatGDI,
        PixelFormat24bppRGB = 0x00000008 | (24 << 8) | PixelFormatGDI,
        PixelFormat32bppRGB = 0x00000009 | (32 << 8) | PixelFormatGDI,
        PixelFormat32bppARGB = 0x0000000A | (32 << 8) | PixelFormatAlpha | PixelFormatGDI | PixelFormatCanonical,
    }

    /// <summary>
    /// Interpolation quality hints
    /// </summary>
    public enum InterpolationHint
    {
        /// <summary>
        /// Use default
        /// </summary>
        InterpolationHintDefault = 0,
        /// <summary>
        /// Use nearest neighbour
        /// </summary>
        InterpolationHintNearestNeighbor = 1,
        /// <summary>
        /// Use bilinear for best performance
        /// </summary>
        InterpolationHintBilinear = 2,
        /// <summary>
        /// Use averaging
        /// </summary>
        InterpolationHintAveraging = 3,
        /// <summary>
        /// Use bicubic for best quality
        /// </summary>
        InterpolationHintBicubic = 4,
    }

    /// <summary>
    /// Filter for getting tasks
    /// </summary>
    public enum TaskFilter
    {
        /// <summary>
        /// Tasks to be done today
        /// </summary>
        DueToday = 1,
        /// <summary>
        /// Tasks that are overdue
        /// </summary>
        Dued = 2
    }

    /// <summary>
    /// Fired when an item is changed in one of the 
    /// outlook folders
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void OutlookFolderChangedEventHandler(object sender, OutlookFolderChangedEventArgs e);
}
