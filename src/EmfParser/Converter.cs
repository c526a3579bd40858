/*
 * Converts System.Drawing bitmaps to other pixel depths. It can produce 1 or 8 bits per pixel
 * through a GDI DIB section and BitBlt, 1 bit by a brightness threshold, 8-bit grayscale, 32-bit
 * ARGB, and the palettised form a GIF round trip gives. The GDI paths select a source HBITMAP and
 * a target into memory DCs compatible with the screen DC, blit between them, then free what they
 * created. The managed paths lock bits and find each row through Stride, because rows can carry
 * padding bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
namespace EmfParser
{
    public static class Converter
    {
	    #region WINAPIS
	    [DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
	    [DllImport("user32.dll")]
		public static extern int InvalidateRect(IntPtr hwnd, IntPtr rect, int bErase);
	    [DllImport("user32.dll")]
		public static extern IntPtr GetDC(IntPtr hwnd);
	    [DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
	    [DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
	    [DllImport("gdi32.dll")]
		public static extern int DeleteDC(IntPtr hdc);
	    [DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
	    [DllImport("gdi32.dll")]
		public static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
	    [DllImport("gdi32.dll")]
	    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);
	    #endregion
	    #region WINAPIS CONSTANTS
	    /// <summary>
	    /// Sequential layout of a 40-byte BITMAPINFOHEADER followed by the colour table, as
	    /// CreateDIBSection reads it; cols always marshals as 256 entries, and biClrUsed tells GDI
	    /// how many are in use.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFO
		{
			public uint biSize;
			public int biWidth;
			public int biHeight;
			public short biPlanes;
			public short biBitCount;
			public uint biCompression;
			public uint biSizeImage;
			public int biXPelsPerMeter;
			public int biYPelsPerMeter;
			public uint biClrUsed;
			public uint biClrImportant;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
			public uint[] cols;
	    }
	    private static int SRCCOPY = 0x00CC0020;
	    private static uint BI_RGB = 0;
	    private static uint DIB_RGB_COLORS = 0;
		#endregion
	    #region IMAGERELATED
	    /// <summary>
	    /// Encodes the image as GIF in memory and decodes it again, so the result carries the 8-bit
	    /// palette the GIF encoder chose; the stream is rewound before decoding and left open, as a
	    /// stream-loaded Bitmap keeps reading from it.
	    /// </summary>
	    public static Bitmap ConvertTo8bppGif(Image img)
	    {
		var ms = new MemoryStream();
		img.Save(ms, ImageFormat.Gif);
		ms.Position = 0;
		return new Bitmap(ms);
	    }
	    
	    /// <summary>
	    /// Renders the bitmap into a new 1- or 8-bit DIB section with a black-and-white or
	    /// 256-level gray palette, lets BitBlt map each source colour onto that palette, and wraps
	    /// the DIB as a Bitmap.
	    /// </summary>
	    public static Bitmap CopyToBpp(Bitmap b, int bpp)
	    {
		switch (bpp) {
			case 1:
			case 8:
				{
					int w = b.Width;
					int h = b.Height;
					IntPtr hbm = b.GetHbitmap();
					var bi = new BITMAPINFO();
					bi.biSize = 40;
					bi.biWidth = w;
					bi.biHeight = h;
					bi.biPlanes = 1;
					bi.biBitCount = Convert.ToInt16(bpp);
					bi.biCompression = BI_RGB;
					// Because + binds tighter than &, the width is rounded up to a multiple of 8
					// before the multiply and divide; with w=10 and h=4, 17 & ~7 = 16, and 16*4/8
					// = 8.
					bi.biSizeImage = (uint)(((w + 7 & 0xFFFFFFF8) * h) / 8);
					bi.biXPelsPerMeter = 1000000;
					bi.biYPelsPerMeter = 1000000;
					uint ncols = (uint)1 << bpp;
					bi.biClrUsed = ncols;
					bi.biClrImportant = ncols;
					bi.cols = new uint[256];
					// At 8 bpp entry i has all three components equal to i, so the component order
					// MAKERGB uses does not change these gray values.
					if (bpp == 1) {
						bi.cols[0] = MAKERGB(0, 0, 0);
						bi.cols[1] = MAKERGB(255, 255, 255);
					}
					else {
						for (int i = 0; i < (int)ncols; i++) {
							bi.cols[i] = MAKERGB(i, i, i);
						}
					}
					IntPtr bits;
					IntPtr hdibsec = CreateDIBSection(IntPtr.Zero, ref bi, DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
					IntPtr sdc = GetDC(IntPtr.Zero);
					IntPtr hdcsrc = CreateCompatibleDC(sdc);
					SelectObject(hdcsrc, hbm);
					IntPtr hdcdest = CreateCompatibleDC(sdc);
					SelectObject(hdcdest, hdibsec);
					// The colour reduction happens in this blit, with GDI choosing a palette entry
					// for each source pixel.
					BitBlt(hdcdest, 0, 0, w, h, hdcsrc, 0, 0, SRCCOPY);
					// The Bitmap is built before anything is freed; the DCs are deleted first, so
					// neither bitmap object is deleted while still selected into a live DC.
					Bitmap bm = Image.FromHbitmap(hdibsec);
					DeleteDC(hdcsrc);
					DeleteDC(hdcdest);
					ReleaseDC(IntPtr.Zero, sdc);
					DeleteObject(hbm);
					DeleteObject(hdibsec);
					return bm;
				}
			default:
				throw new ArgumentException("1 or 8", "bpp");
		}
	    }
	    
	    private static void SplashImage(Bitmap b, int x, int y)
	    {
		IntPtr hbm = b.GetHbitmap();
		IntPtr sdc = GetDC(IntPtr.Zero);
		IntPtr hdc = CreateCompatibleDC(sdc);
		SelectObject(hdc, hbm);
		BitBlt(sdc, x, y, b.Width, b.Height, hdc, 0, 0, SRCCOPY);
		DeleteDC(hdc);
		ReleaseDC(IntPtr.Zero, sdc);
		DeleteObject(hbm);
	    }
	    
	    /// <summary>
	    /// Packs blue into the low byte, red into the second and green into the third, masking each
	    /// to 0–255; MAKERGB(1,2,3) gives 0x020103.
	    /// </summary>
	    private static uint MAKERGB(int r, int g, int b)
	    {
		return (uint)(((b & 255)) | ((r & 255)) << 8 | ((g & 255)) << 16);
	    }
	    
	    /// <summary>
	    /// Builds a 1-bit bitmap from HSL brightness, first redrawing any non-32bppPArgb source so
	    /// that every pixel is four bytes with blue at +0, green at +1 and red at +2.
	    /// </summary>
	    private static Bitmap FaqCopyTo1bpp(Bitmap b)
	    {
		int w = b.Width;
		int h = b.Height;
		var r = new Rectangle(0, 0, w, h);
		if (b.PixelFormat != PixelFormat.Format32bppPArgb) {
			Bitmap clone = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
			Graphics gr = Graphics.FromImage(clone);
			gr.DrawImage(b, r, 0, 0, w, h, GraphicsUnit.Pixel);
			gr.Dispose();
			b = clone;
		}
		var bd = b.LockBits(r, ImageLockMode.ReadOnly, b.PixelFormat);
		var b1 = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
		BitmapData b1d = b1.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
		for (int y = 0; y < h; y++) {
			for (int x = 0; x < w; x++) {
				// Row start from Stride plus four bytes per pixel; the fourth, alpha byte is never
				// read.
				int srcBC = y * bd.Stride + x * 4;
				Color pix = Color.FromArgb(Marshal.ReadByte(bd.Scan0, srcBC + 2), Marshal.ReadByte(bd.Scan0, srcBC + 1), Marshal.ReadByte(bd.Scan0, srcBC));
				if (pix.GetBrightness() > 0.5f) {
					// Eight pixels share a byte, leftmost in the high bit: x=9 falls in byte 1 of
					// the row with mask 0x80 >> 1 = 0x40.
					int dstBC = y * b1d.Stride + (x >> 3);
					byte Pval = Marshal.ReadByte(b1d.Scan0, dstBC);
					byte Mask = (byte)(0x80 >> (x & 0x7));
					Marshal.WriteByte(b1d.Scan0, dstBC, (byte)(Pval | Mask));
				}
			}
		}
		b1.UnlockBits(b1d);
		b.UnlockBits(bd);
		return b1;
	    }
	    
	    /// <summary>
	    /// Copying the source resolution first makes DrawImageUnscaled, which sizes by resolution,
	    /// draw pixel for pixel.
	    /// </summary>
	    public static Bitmap ConvertToRGB(Bitmap original)
	    {
		Bitmap Result = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
		Result.SetResolution(original.HorizontalResolution, original.VerticalResolution);
		using (Graphics G = Graphics.FromImage(Result))
		G.DrawImageUnscaled(original,0, 0);
		return Result;
	    }
	    
	    /// <summary>
	    /// Returns an 8-bit indexed bitmap whose palette entry i is gray level i, so each stored
	    /// byte is the luminance 0.299 R + 0.587 G + 0.114 B; 8-bit indexed sources only have their
	    /// palette rewritten.
	    /// </summary>
	    public static unsafe Bitmap ColorToGrayscale(Bitmap bmp)
	    {
		int width = bmp.Width;
		int height = bmp.Height;
		PixelFormat pixelFormat = bmp.PixelFormat;
		Bitmap target = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
		ColorPalette grayscalePalette = target.Palette;
		for (int i = 0; i < 256; i++)
		{
		    grayscalePalette.Entries[i] = Color.FromArgb(255, i, i, i);
		}
		// Palette hands back a copy, so edits take effect only once it is assigned back.
		target.Palette = grayscalePalette;
		
		if(pixelFormat == PixelFormat.Format8bppIndexed)
		{
		    // Each palette colour becomes its own brightness, so the pixels keep their indexes.
		    target.Dispose();
		    target = (Bitmap)bmp.Clone();
		    grayscalePalette = target.Palette;
		    for (int i = 0; i < grayscalePalette.Entries.Length; i++)
		    {
			Color c = grayscalePalette.Entries[i];
			int gray = (int)(0.299f * c.R + 0.587f * c.G + 0.114f * c.B);
			grayscalePalette.Entries[i] = Color.FromArgb(255, gray, gray, gray);
		    }
		    target.Palette = grayscalePalette;
		    return target;
		}
		
		int pixelByteSize;
		switch(pixelFormat)
		{
		    case PixelFormat.Format24bppRgb : pixelByteSize = 3; break;
		    case PixelFormat.Format32bppArgb : pixelByteSize = 4; break;
		    case PixelFormat.Format32bppRgb : pixelByteSize = 4; break;
		    default :  target.Dispose(); throw new System.InvalidOperationException("Image format not supported");
		}
		BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, pixelFormat);
		BitmapData targetData = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
		int srcStride = bmpData.Stride;
		int dstStride = targetData.Stride;
		byte* pSrc = (byte*)bmpData.Scan0.ToPointer(); byte* pDst = (byte*)targetData.Scan0.ToPointer();
		if(pixelByteSize == 3)
		{
		    for (int y = 0; y < height; y++) {
			int xIndex = 0; for (int x2 = 0; x2 < width; x2++) { pDst[y * dstStride + x2] = (byte)(0.299f * pSrc[y * srcStride + xIndex + 2] + 0.587f * pSrc[y * srcStride + xIndex + 1] + 0.114f * pSrc[y * srcStride + xIndex]); xIndex += 3; }
		    }
		}
		else
		{
		    for (int y = 0; y < height; y++) {
			// For both 32-bit formats the luminance is scaled by the fourth byte over 255: red 200
			// with that byte 128 gives 59.8 * 128/255 ≈ 30.02, stored as 30.
			int xIndex = 0; for (int x2 = 0; x2 < width; x2++) { pDst[y * dstStride + x2] = (byte)((pSrc[y * srcStride + xIndex + 3] / 255.0f) * (0.299f * pSrc[y * srcStride + xIndex + 2] + 0.587f * pSrc[y * srcStride + xIndex + 1] + 0.114f * pSrc[y * srcStride + xIndex])); xIndex += 4; }
		    }
		}
		bmp.UnlockBits(bmpData);
		target.UnlockBits(targetData);
		return target;
	    }
	    
	    /// <summary>
	    /// Sets a bit where red+green+blue exceeds a fixed threshold. Input that is not 32bpp ARGB
	    /// is first drawn onto a temporary 32bpp ARGB copy, which is disposed at the end; input
	    /// already in that format is read directly.
	    /// </summary>
	    public static Bitmap ConvertToBitonal(Bitmap original)
	    {
		Bitmap source = null;
		// If original bitmap is not already in 32 BPP, ARGB format, then convert
		if (original.PixelFormat != PixelFormat.Format32bppArgb)
		{
		    source = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
		    source.SetResolution(original.HorizontalResolution, original.VerticalResolution);
		    using (Graphics g = Graphics.FromImage(source))
		    {
		        g.DrawImageUnscaled(original, 0, 0);
		    }
		}
		else
		{
		    source = original;
		}
		// Lock source bitmap in memory
		BitmapData sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height),                         ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
		// Copy image data to binary array
		int imageSize = sourceData.Stride * sourceData.Height;
		byte[] sourceBuffer = new byte[imageSize];
		Marshal.Copy(sourceData.Scan0, sourceBuffer, 0, imageSize);
		// Unlock source bitmap
		source.UnlockBits(sourceData);
		// Create destination bitmap
		Bitmap destination = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
		destination.SetResolution(original.HorizontalResolution, original.VerticalResolution);
		// Lock destination bitmap in memory
		BitmapData destinationData = destination.LockBits(new Rectangle(0, 0, destination.Width, destination.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
		// Create destination buffer
		imageSize = destinationData.Stride * destinationData.Height;
		byte[] destinationBuffer = new byte[imageSize];
		int sourceIndex = 0;
		int destinationIndex = 0;
		int pixelTotal = 0;
		byte destinationValue = 0;
		int pixelValue = 128;
		int height = source.Height;
		int width = source.Width;
		// The channel sum runs 0 to 765; only sums above 500, such as 200+180+150=530, turn a
		// pixel on.
		int threshold = 500;
		for (int y = 0; y < height; y++)
		{
		    sourceIndex = y * sourceData.Stride;
		    destinationIndex = y * destinationData.Stride;
		    destinationValue = 0;
		    pixelValue = 128;
		    
		    for (int x = 0; x < width; x++)
		    {
		        // Compute pixel brightness (i.e. total of Red, Green, and Blue values)
		        pixelTotal = sourceBuffer[sourceIndex] + sourceBuffer[sourceIndex + 1] + sourceBuffer[sourceIndex + 2];
		        if (pixelTotal > threshold)
		        {
		            destinationValue += (byte)pixelValue;
		        }
		        if (pixelValue == 1)
		        {
		            destinationBuffer[destinationIndex] = destinationValue;
		            destinationIndex++;
		            destinationValue = 0;
		            pixelValue = 128;
		        }
		        else
		        {
		            pixelValue >>= 1;
		        }
		        sourceIndex += 4;
		    }
		    // A row whose width is not a multiple of 8 ends on a partial byte: at width 10, pixels
		    // 8 and 9 use masks 128 and 64, the mask stops at 32, and byte 1 is stored here.
		    if (pixelValue != 128)
		    {
		        destinationBuffer[destinationIndex] = destinationValue;
		    }
		}
		
		// Copy binary image data to destination bitmap
		Marshal.Copy(destinationBuffer, 0, destinationData.Scan0, imageSize);
		// Unlock destination bitmap
		destination.UnlockBits(destinationData);
		// Dispose of source if not originally supplied bitmap
		if (source != original)
		{
		    source.Dispose();
		}
		// Return
		return destination;
	    }
	    #endregion
    }
}
