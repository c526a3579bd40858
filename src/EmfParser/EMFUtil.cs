/*
 * Pulls fonts out of an enhanced metafile's comment records and rebuilds metafile bytes from a
 * buffer of separately encoded images. EncryptEmf plays the file's records through
 * MetafileCallback, which notes the header position, signals on end-of-file and passes font data
 * found in GDI comments to FontHandler. It then joins the length-prefixed contents of ar with a
 * copy of the caller's bytes. DecryptEmfEmf walks a length-prefixed run of image entries, converts
 * each to its recorded bit depth, re-encodes it as BMP and inserts it into the remaining metafile
 * bytes. EncryptEmf and its callback share state through instance fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TSAddinInCS;
namespace EmfParser
{
    internal class EMFUtil
    {
        #region INIT
	#region VARS
        /// <summary>
        /// Font record tags compared in MetafileCallback with the 32-bit tag read from a comment.
        /// </summary>
        private const int EMRI_ENGINE_FONT = 2;
        private const int EMRI_TYPE1_FONT = 4;
        private const int EMRI_DESIGNVECTOR = 6;
        private const int EMRI_SUBSET_FONT = 7;
        private const int EMRI_DELTA_FONT = 8;
        private const int EMRI_EMBED_FONT_EXT = 21;
        
 
        private IntPtr startoffile = IntPtr.Zero;
        private int jpgq;
        /// <summary>
        /// Written, after its 4-byte count, ahead of the copied metafile in EncryptEmf's result.
        /// </summary>
        private List<byte> ar = new List<byte>();
        /// <summary>
        /// Holding the callback in a field keeps it referenced while GDI+ calls it.
        /// </summary>
        private Graphics.EnumerateMetafileProc metafileDelegate;
        private byte[] emfbytearay;
        private List<string> LoadedFonts = new List<string>();
        private List<byte> emffile = new List<byte>();
        /// <summary>
        /// Starts signalled; MetafileCallback sets it on the end-of-file record, and EncryptEmf
        /// waits on it for at most 60000 ms.
        /// </summary>
        private AutoResetEvent waitEnumerateMetaFile = new AutoResetEvent(true);
        private long startheader;
	#endregion
    	#region CTOR
		public EMFUtil(List<string> LoadedFonts)
		{
		    this.LoadedFonts = LoadedFonts;
		}
		
		public EMFUtil()
		{
			
		}
    	#endregion
        #endregion
	#region USER_CODE
		#region ENCRYPTION
		/// <summary>
		/// Enumerates the metafile read from filename to collect its embedded fonts, then returns a
		/// 4-byte count of ar, the bytes of ar, and then metafileByteArray unchanged. With 12 bytes
		/// in ar and a 100-byte array the result is 116 bytes, with the array copied at offset 16.
		/// </summary>
		public byte[] EncryptEmf(string filename, byte[] metafileByteArray, int jpegquality)
        {
	            jpgq = jpegquality;
	            emfbytearay = metafileByteArray;
	            emffile.Clear();
	            emffile.AddRange(emfbytearay);
	            using var ms = new MemoryStream(File.ReadAllBytes(filename));
	            using var mf = new Metafile(ms);
	            metafileDelegate = MetafileCallback;
	            // The 10x10 bitmap only supplies a Graphics to drive the enumeration; nothing
	            // drawn on it is kept.
	            using var bmp = new Bitmap(10, 10);
	            using var g = Graphics.FromImage(bmp);
	            var dp = new Point(0, 0);
	            g.EnumerateMetafile(mf, dp, metafileDelegate);
	            waitEnumerateMetaFile.WaitOne(60000);
	            // BitConverter writes the count in the machine's byte order.
	            byte[] headerfieldsize = BitConverter.GetBytes((int)ar.Count);
	            byte[] restofemffile = emffile.ToArray();
	            byte[] tstootalarray = new byte[ar.Count + 4 + restofemffile.Length];
	            byte[] headerarray = ar.ToArray();
	            Array.Copy(headerfieldsize, tstootalarray, 4);
	            Array.Copy(headerarray, 0, tstootalarray, 4, ar.Count);
	            Array.Copy(restofemffile, 0, tstootalarray, ar.Count + 4, restofemffile.Length);
	            ms.Close();
	            return tstootalarray;
	    }
        /// <summary>
        /// Returns true for every record, so enumeration always continues; only header, end-of-file
        /// and GDI comment records are acted on.
        /// </summary>
        private bool MetafileCallback(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data, PlayRecordCallback callbackData)
        {
	            if (recordType == EmfPlusRecordType.EmfEof) {
		                waitEnumerateMetaFile.Set();
		            }
	            if (recordType == EmfPlusRecordType.EmfHeader) {
		                // Both fields take the data pointer minus 8, which the code treats as the
		                // start of the header record.
		                startheader = data.ToInt64() - 8;
		                startoffile = new IntPtr(data.ToInt64() - 8);
		            }
	            if (recordType == EmfPlusRecordType.EmfGdiComment) {
	                // Comments of at least 16 bytes are checked for the ASCII text "FNOT" at
	                // offset 8, with the font type tag at offset 12.
	                if (dataSize >= 16) {
	                    var loadedfont = new byte[4];
	                    var fOtHeaderBytes = new byte[4];
	                    Marshal.Copy(new IntPtr(data.ToInt64() + 8), loadedfont, 0, 4);
	                    string fontheader = Encoding.ASCII.GetString(loadedfont);
	                    if (fontheader.Equals("FNOT"))
	                    {
	                        Marshal.Copy(new IntPtr(data.ToInt64() + 12), fOtHeaderBytes, 0, 4);
	                        uint tag = BitConverter.ToUInt32(fOtHeaderBytes, 0);
	                        var sizeOfBuf = new byte[4];
	                        var reserved = new byte[8];
	                        var cl = new byte[4];
	                        var i = new byte[4];
	                        byte[] renderedFont = null;
	                        uint actualDataSize = 0;
	                        int fcount = 0;
	                        switch(tag)
	                        {
	                            // Needs a 32-byte prefix; the count at offset 28 gives the font
	                            // bytes at the end of the data, so dataSize 1000 with count 900
	                            // copies bytes 100–999. The dataSize >= 32 check keeps dataSize -
	                            // 32 from wrapping when cast to uint.
	                            case EMRI_ENGINE_FONT:
	                                    if (dataSize < 32) {
	                                        break;
	                                    }
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 16), sizeOfBuf, 0, 4);
	                                    actualDataSize = BitConverter.ToUInt32(sizeOfBuf, 0);
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 28), cl, 0, 4);
	                                    uint engineFontSize = BitConverter.ToUInt32(cl, 0);
	                                    if (engineFontSize > (uint) (dataSize - 32)) {
	                                        break;
	                                    }
	                                    fcount = (int) (dataSize - engineFontSize);
	                                    renderedFont = new byte[dataSize - fcount];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + fcount), renderedFont, 0, dataSize - fcount);
	                                    FontHandler.AddEngineFont(renderedFont);
	                                    break;
	                                 
	                            // This tag, like the design-vector, embed-ext and unknown cases,
	                            // only shows a message box naming it; no font data is read.
	                            case EMRI_TYPE1_FONT:
	                                    TWUIFramework.Forms.TwMessageBox.Show("EMRI_TYPE1_FONT");
	                                    break;
	 
	                            // The byte count at offset 16 must fit after a 28-byte prefix, and
	                            // the value at offset 20 becomes the key as decimal text. With
	                            // dataSize 528 and count 500, bytes 28–527 go to FontHandler.
	                            case EMRI_SUBSET_FONT:
	                                    if (dataSize < 28) {
	                                        break;
	                                    }
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 16), sizeOfBuf, 0, 4);
	                                    actualDataSize = BitConverter.ToUInt32(sizeOfBuf, 0);
	                                    if (actualDataSize > (uint) (dataSize - 28)) {
	                                        break;
	                                    }
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 20), reserved, 0, 8);
	                                    i = new byte[4];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 20), i, 0, 4);
	                                    uint col = BitConverter.ToUInt32(i, 0);
	                                    var bitcount = new byte[4];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 24), bitcount, 0, 4);
	                                    uint fontbitcount = BitConverter.ToUInt32(bitcount, 0);
	                                    fcount = 28;
	                                    renderedFont = new byte[(int) actualDataSize];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + fcount), renderedFont, 0, Math.Min(dataSize - fcount, renderedFont.Length));
	                                    FontHandler.AddSubsetFont(col + "", renderedFont);
	                                    break;
	 
	                            // Same layout and bounds checks as the subset case, ending in
	                            // FontHandler.AddDeltaFont.
	                            case EMRI_DELTA_FONT:
	                                    if (dataSize < 28) {
	                                        break;
	                                    }
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 16), sizeOfBuf, 0, 4);
	                                    actualDataSize = BitConverter.ToUInt32(sizeOfBuf, 0);
	                                    if (actualDataSize > (uint) (dataSize - 28)) {
	                                        break;
	                                    }
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 20), reserved, 0, 8);
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 20), i, 0, 4);
	                                    uint deltafontcol = BitConverter.ToUInt32(i, 0);
	                                    var deltafontbitcount = new byte[4];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + 24), deltafontbitcount, 0, 4);
	                                    uint deltafontbitcountreal = BitConverter.ToUInt32(deltafontbitcount, 0);
	                                    fcount = 28;
	                                    renderedFont = new byte[(int) actualDataSize];
	                                    Marshal.Copy(new IntPtr(data.ToInt64() + fcount), renderedFont, 0, Math.Min(dataSize - fcount, renderedFont.Length));
	                                    FontHandler.AddDeltaFont(deltafontcol + "", renderedFont);
	                                    break;
	                            case EMRI_DESIGNVECTOR:
	                                    TWUIFramework.Forms.TwMessageBox.Show("EMRI_DESIGNVECTOR");
	                                    break;
	 
	                            case EMRI_EMBED_FONT_EXT:
	                                    TWUIFramework.Forms.TwMessageBox.Show("EMRI_EMBED_FONT_EXT");
	                                    break;
	 
	                            default:
	                                    TWUIFramework.Forms.TwMessageBox.Show("unknown font type");
	                                    break;
	                        }
	                    }
	                }
	            }
	            return true;
        }
        #endregion
        #region DECRYPTION
        /// <summary>
        /// Input is a 32-bit length, that many bytes of image entries, then the rest of the
        /// metafile. Each entry is a 13-byte header: an insert position, a data length, one
        /// bit-depth byte and imagesize. The entry's data follows; its image is converted to the
        /// recorded depth, re-encoded as BMP and inserted into the rest.
        /// </summary>
        public byte[] DecryptEmfEmf(byte[] openemfsafile)
        {
	            int imgoffset = 0;
	            bool fastDecode = true;
	            var memoryfile = new List<byte>();
	            memoryfile.AddRange(openemfsafile);
	            int imagetotalsize = BitConverter.ToInt32(openemfsafile, 0);
	            memoryfile.RemoveRange(0, imagetotalsize + 4);
	            int offset = 4;
	            // Runs while consumed bytes, entry data plus 13 per header, stay under the length.
	            // With 200- and 300-byte entries the length is 526 and the second header sits at
	            // 4+13+200=217. After it, 500+30-4=526 ends the loop.
	            while ((imgoffset + offset - 4) < imagetotalsize) {
		                int nextimageheaderoffset = BitConverter.ToInt32(openemfsafile, offset + imgoffset);
		
		                int imagetotalsizenowaaaaa = BitConverter.ToInt32(openemfsafile, offset + 4 + imgoffset);
		                var bitperpixel = openemfsafile[offset + 8 + imgoffset];
		                int imagesize = BitConverter.ToInt32(openemfsafile, offset + 9 + imgoffset);
		                var imageubyteadata = new byte[imagetotalsizenowaaaaa];
		                if (fastDecode) {
			                    // On the first entry offset is 4 and imgoffset 0, so index 17
			                    // equals offset + imgoffset + 13, where the other branch reads.
			                    Array.Copy(openemfsafile, 17, imageubyteadata, 0, imageubyteadata.Length);
			                    fastDecode = false;
			                }
		                else {
			                    Array.Copy(openemfsafile, offset + imgoffset + 13, imageubyteadata, 0, imageubyteadata.Length);
			                }
		                imgoffset += imagetotalsizenowaaaaa;
		                offset += 13;
		                var memfilewithimgbyte = new List<byte>();
		                memfilewithimgbyte.AddRange(imageubyteadata);
		                // The first 18 + imagesize bytes of the entry are kept verbatim; only the
		                // bytes after them are decoded as an image.
		                var imageheaderarray = new byte[18 + imagesize];
		                Array.Copy(memfilewithimgbyte.ToArray(), imageheaderarray, imageheaderarray.Length);
		
		                memfilewithimgbyte.RemoveRange(0, imageheaderarray.Length);
		                Image orimg = byteArrayToImage(memfilewithimgbyte.ToArray());
		
		                // Depths 1, 8, 16, 24 and 32 each choose a format; any other value keeps
		                // 24bppRgb.
		                var PixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
		                if (bitperpixel == 1) {
			                    PixelFormat = System.Drawing.Imaging.PixelFormat.Format1bppIndexed;
			                }
		                else if (bitperpixel == 8) {
			                    PixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
			                }
		                else if (bitperpixel == 16) {
			                    PixelFormat = System.Drawing.Imaging.PixelFormat.Format16bppRgb555;
			                }
		                else if (bitperpixel == 24) {
			                    PixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
			                }
		                else if (bitperpixel == 32) {
			                    PixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
			                }
		                var imgfotairelaonly = new byte[12];
		                var reversedimage = ConvertToPixelFormat(orimg, PixelFormat);
		                byte[] reversedimageasbyte = imageToByteArraybmp(reversedimage);
		                var memfilewithimgbyte2 = new List<byte>();
		                memfilewithimgbyte2.AddRange(reversedimageasbyte);
		                // Entries recorded as 32-bit get twelve zero bytes appended after the BMP
		                // data.
		                if (bitperpixel == 32) {
			                    memfilewithimgbyte2.AddRange(imgfotairelaonly);
			                }
		                // A BMP stream opens with a 14-byte file header and the 4-byte size field
		                // of the info header; those 18 bytes are dropped and the saved block takes
		                // their place.
		                memfilewithimgbyte2.RemoveRange(0, 18);
		                memfilewithimgbyte2.InsertRange(0, imageheaderarray);
		                // Each insertion grows memoryfile, so every later position,
		                // nextimageheaderoffset minus imagesize, applies to the buffer as already
		                // enlarged by earlier entries.
		                memoryfile.InsertRange(nextimageheaderoffset - imagesize, memfilewithimgbyte2);
		                orimg.Dispose();
		                reversedimage.Dispose();
		            }
	            return memoryfile.ToArray();
	    }       
       
       
		#region EMFCLASSES
        /// <summary>
        /// Keeps the first occurrence of each string in its original order, so ["a","b","a"] gives
        /// ["a","b"].
        /// </summary>
        public string[] RemoveDuplicates(string[] myList)
        {
	            var newList = new ArrayList();
	
	            foreach (string item in myList) {
		                if (!newList.Contains(item)) {
			                    newList.Add(item);
			                }
		            }
	
	            return (string[]) newList.ToArray(typeof(string));
	    }
        
        /// <summary>
        /// Indexed targets go to Converter because Graphics.FromImage cannot draw onto an indexed
        /// bitmap: 1 bpp uses the colour-sum threshold and 8 bpp the GIF round trip. Other formats
        /// are redrawn at the same size, and img must be a Bitmap on the indexed paths.
        /// </summary>
        public static Bitmap ConvertToPixelFormat(Image img, PixelFormat PixelFormat)
        {
	            if (PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed) {
		                return Converter.ConvertToBitonal((Bitmap) img);
		            }
	            if (PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed) {
		                return Converter.ConvertTo8bppGif((Bitmap) img);
		            }
	            var converted = new Bitmap(img.Width, img.Height, PixelFormat);
	            using (Graphics gr = Graphics.FromImage(converted)) {
		                gr.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
		            }
	            return converted;
	    }
        
        private byte[] FileToByteArray(string fileName)
        {
	            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
	            var br = new BinaryReader(fs);
	            long numBytes = new FileInfo(fileName).Length;
	            byte[] buffer = br.ReadBytes((int) numBytes);
	            fs.Close();
	            return buffer;
	    }
        
        private Image byteArrayToImage(byte[] byteArrayIn)
        {
	            return Image.FromStream(new MemoryStream(byteArrayIn));
	    }
        
        /// <summary>
        /// Returns the first installed encoder whose format ID matches, or null when none does.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
	            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders()) {
		                if (codec.FormatID == format.Guid) {
			                    return codec;
			                }
		            }
	            return null;
	    }
        
        private byte[] imageToByteArrayjpg(Image imageIn, int jpegquality)
        {
	            ImageCodecInfo jpgEncoder = GetEncoder(ImageFormat.Jpeg);
	            var encoderParameters = new EncoderParameters(1);
	            encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long) jpegquality);
	            var ms = new MemoryStream();
	            imageIn.Save(ms, jpgEncoder, encoderParameters);
	            return ms.ToArray();
	    }
        
        private byte[] imageToByteArraybmp(Image imageIn)
        {
	            var ms = new MemoryStream();
	            imageIn.Save(ms, ImageFormat.Bmp);
	            return ms.ToArray();
	    }
		#endregion
    #endregion
	#endregion
	
}
}
