/*
 * Unit tests that call the add-in's helper libraries directly with data built in each test:
 * converting page images between pixel formats and to grayscale, restoring a picture into a
 * compressed EMF page, reading and renaming TrueType family names, the per-thread dispatcher,
 * chunked sending over the service channel, and translation from a language file chosen in the
 * registry. Solid supplies the bitmaps, BigEndian the font bytes, and the AddinTest base the
 * channels and data folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EmfParser;
using Microsoft.Win32;
using TwLanguage;
using TSUniCli;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class LibraryTests : AddinTest
    {
        /// <summary>
        /// Builds a size by size 24-bit bitmap at 96 dpi filled with one colour.
        /// </summary>
        private static Bitmap Solid(Color color, int size = 4)
        {
            Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(96, 96);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.Clear(color);
            return bitmap;
        }

        [Theory]
        [InlineData(PixelFormat.Format1bppIndexed)]
        [InlineData(PixelFormat.Format8bppIndexed)]
        [InlineData(PixelFormat.Format24bppRgb)]
        [InlineData(PixelFormat.Format32bppPArgb)]
        public void Converter_turns_a_page_image_into_each_page_format(PixelFormat format)
        {
            // Gray 230 has brightness about 0.90 and gray 20 about 0.08, so every format, 1-bit
            // included, must keep the light pixel above 0.8 and the dark one below 0.2.
            Bitmap light = Solid(Color.FromArgb(230, 230, 230));
            Bitmap dark = Solid(Color.FromArgb(20, 20, 20));

            Bitmap lightConverted = EMFUtil.ConvertToPixelFormat(light, format);
            Bitmap darkConverted = EMFUtil.ConvertToPixelFormat(dark, format);

            Assert.Equal(format, lightConverted.PixelFormat);
            Assert.True(lightConverted.GetPixel(1, 1).GetBrightness() > 0.8f);
            Assert.True(darkConverted.GetPixel(1, 1).GetBrightness() < 0.2f);
        }

        [Theory]
        [InlineData(PixelFormat.Format24bppRgb)]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format8bppIndexed)]
        public void Converter_grayscale_weighs_the_colour_channels(PixelFormat format)
        {
            Color[] rgb = { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255) };
            Bitmap colours = new Bitmap(3, 1, format);
            // GDI+ does not allow SetPixel on indexed formats, so the 8-bit bitmap gets a palette
            // whose first three entries are red, green and blue, and the pixel bytes are written
            // straight into the locked row.
            if (format == PixelFormat.Format8bppIndexed)
            {
                // Pixel x holds palette index x.
                ColorPalette palette = colours.Palette;
                rgb.CopyTo(palette.Entries, 0);
                colours.Palette = palette;
                BitmapData data = colours.LockBits(new Rectangle(0, 0, 3, 1), ImageLockMode.WriteOnly, format);
                System.Runtime.InteropServices.Marshal.Copy(new byte[] { 0, 1, 2 }, 0, data.Scan0, 3);
                colours.UnlockBits(data);
            }
            else
            {
                for (int x = 0; x < 3; x++)
                    colours.SetPixel(x, 0, rgb[x]);
            }

            Bitmap gray = Converter.ColorToGrayscale(colours);

            // The expected levels follow the luma weights 0.299, 0.587 and 0.114: 255 × 0.299 ≈
            // 76, 255 × 0.587 ≈ 150 and 255 × 0.114 ≈ 29, each allowed one off.
            Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
            Assert.InRange(gray.GetPixel(0, 0).R, 75, 77);
            Assert.InRange(gray.GetPixel(1, 0).R, 149, 151);
            Assert.InRange(gray.GetPixel(2, 0).R, 28, 30);
        }

        /// <summary>
        /// EMFUtil's compressed page: [int32 table size][13-byte entry, header bytes, JPEG][page
        /// without the pixels]; the entry says where the pixels go back.
        /// </summary>
        [Theory]
        [InlineData(24, 52)]
        [InlineData(32, 52 + 12)]
        public void DecryptEmfEmf_puts_the_decoded_picture_back_into_the_page(byte bitsPerPixel, int pixelPartLength)
        {
            byte[] page = File.ReadAllBytes(Path.Combine(DataFolder, "page1.emf"));
            MemoryStream jpeg = new MemoryStream();
            Solid(Color.Red, 2).Save(jpeg, ImageFormat.Jpeg);
            byte[] recordHeader = Enumerable.Range(1, 18).Select(b => (byte)b).ToArray();
            byte[] imageData = Concat(recordHeader, jpeg.ToArray());
            // Bytes before insertAt must stay in place; from insertAt on, the original page
            // follows the restored record.
            int insertAt = 88;
            // Field order of the entry: insert offset, imageData length, bits per pixel, a zero
            // int32; imageData follows.
            byte[] entry = Concat(BitConverter.GetBytes(insertAt), BitConverter.GetBytes(imageData.Length), new[] { bitsPerPixel }, BitConverter.GetBytes(0), imageData);
            byte[] compressed = Concat(BitConverter.GetBytes(entry.Length), entry, page);

            byte[] restored = new EMFUtil().DecryptEmfEmf(compressed);

            // A zero table size must give back the page unchanged.
            Assert.Equal(page, new EMFUtil().DecryptEmfEmf(Concat(new byte[4], page)));
            // The page grows by the 18 header bytes plus the decoded pixel part, 52 bytes at 24
            // bits per pixel and 64 at 32; the 2 at offset 18 is the size of the 2 by 2 picture
            // and the int16 at offset 28 its bit depth.
            Assert.Equal(page.Length + 18 + pixelPartLength, restored.Length);
            Assert.Equal(page.Take(insertAt), restored.Take(insertAt));
            Assert.Equal(recordHeader, restored.Skip(insertAt).Take(18));
            Assert.Equal(2, BitConverter.ToInt32(restored, insertAt + 18));
            Assert.Equal(bitsPerPixel, BitConverter.ToInt16(restored, insertAt + 28));
            Assert.Equal(page.Skip(insertAt), restored.Skip(insertAt + 18 + pixelPartLength));
        }

        [Fact]
        public void TrueType_names_are_read_and_renamed_in_a_copy()
        {
            // The renaming writes into the file, so it runs on a copy of the installed DejaVu
            // Sans.
            string copy = Path.Combine(Path.GetTempPath(), "rename-test.ttf");
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", copy, true);
            string name = "";
            string oldName = "";
            string newName = "";

            TTFFontRenameUtil.GetFontName(copy, ref name);
            TTFFontRenameUtil.GenerateFontName(copy, ref oldName, ref newName);
            string renamed = "";
            TTFFontRenameUtil.GetFontName(copy, ref renamed);

            Assert.Equal("DejaVu Sans", name);
            Assert.Equal("DejaVu Sans", oldName);
            // The generated name keeps the length of the old one, 11 characters for "DejaVu Sans",
            // but differs from it, and reading the copy again returns it.
            Assert.Equal(name.Length, newName.Length);
            Assert.NotEqual(name, newName);
            Assert.Equal(newName, renamed);
            File.Delete(copy);
        }

        private static byte[] BigEndian(params int[] words)
        {
            // TrueType fields are big-endian 16-bit words, so each int becomes its high byte then
            // its low byte; 0x407 gives 04 07.
            return words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
        }

        [Fact]
        public void TrueType_names_are_read_by_platform_from_a_shared_file_and_renamed_in_records_of_any_length()
        {
            byte[] names = Concat(Encoding.ASCII.GetBytes("Symbol"), Encoding.BigEndianUnicode.GetBytes("Sy"), Encoding.BigEndianUnicode.GetBytes("Symbol"));
            // The 12-byte offset table and one 16-byte directory entry put the name table at 28;
            // its 6-byte header and three 12-byte records put the strings at 42 within it, 70 in
            // the file. Each record is platform, encoding, language, name id 1, length, offset: 6
            // bytes at 0, 4 at 6 and 12 at 10 of the string area.
            byte[] font = Concat(
                BigEndian(1, 0, 1, 16, 0, 0),                                                  // version 1.0, one table
                Encoding.ASCII.GetBytes("name"), BigEndian(0, 0, 0, 28, 0, 42 + names.Length), // checksum, offset, length
                BigEndian(0, 3, 42),                                                           // three records, strings at 42
                BigEndian(1, 0, 0, 1, 6, 0),                                                   // Macintosh Roman "Symbol"
                BigEndian(3, 1, 0x407, 1, 4, 6),                                               // Windows Unicode, German "Sy"
                BigEndian(3, 0, 0x409, 1, 12, 10),                                             // Windows symbol, English "Symbol"
                names);
            string path = Path.Combine(Path.GetTempPath(), "symbol-names.ttf");
            File.WriteAllBytes(path, font);
            string name = "";
            string oldName = "";
            string newName = "";
            string renamed = "";

            // Another reader shares the file for reading only, as with a font in use.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                TTFFontRenameUtil.GetFontName(path, ref name);
            TTFFontRenameUtil.GenerateFontName(path, ref oldName, ref newName);
            TTFFontRenameUtil.GetFontName(path, ref renamed);

            Assert.Equal("Symbol", name);
            Assert.Equal("Symbol", oldName);
            Assert.Equal(6, newName.Length);
            Assert.Equal(newName, renamed);
            // At 70 + 6 lies the German record, only 4 bytes long; it must now hold the first two
            // characters of the new name, so each record is rewritten to its own length.
            Assert.Equal(newName.Substring(0, 2), Encoding.BigEndianUnicode.GetString(File.ReadAllBytes(path), 70 + 6, 4));
            File.Delete(path);
        }

        [Fact]
        public void TsDispatcher_runs_on_the_owning_thread_and_keeps_one_per_thread()
        {
            TsDispatcher dispatcher = TsDispatcher.MakeDispatcher();
            int ranOn = -1;
            TsDispatcher other = null;

            // Invoke passes 0 as the argument, so ranOn is just the id of the thread the action
            // ran on.
            dispatcher.Invoke(new Action<int>(v => ranOn = Thread.CurrentThread.ManagedThreadId + v), 0);
            Thread thread = new Thread(() => other = TsDispatcher.MakeDispatcher());
            thread.Start();
            thread.Join();

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, ranOn);
            // A second call on the same thread returns the same instance, while the other thread
            // got its own.
            Assert.Same(dispatcher, TsDispatcher.MakeDispatcher());
            Assert.NotSame(dispatcher, other);
        }

        [Theory]
        [InlineData(10000, new[] { 4996, 4996, 20, 8 })]
        [InlineData(9984, new[] { 4996, 4996, 8 })]
        public void SendDataCitrix_sends_chunks_with_the_transaction_header_then_an_end_marker(int length, int[] chunkLengths)
        {
            TestChannel service = Open("TScheck");
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();

            // Chunks are 4996 bytes: a 4-byte transaction number and 4992 data bytes. 10000 = 2 ×
            // 4992 + 16 gives a 20-byte third chunk, while 9984 fills two chunks exactly; an
            // 8-byte end marker of transaction number and 554795 follows.
            Helper.SendDataCitrix(data);

            List<byte[]> chunks = service.Replies;
            Assert.Equal(chunkLengths, chunks.Select(c => c.Length));
            int transaction = BitConverter.ToInt32(chunks[0], 0);
            Assert.InRange(transaction, 1000, 99999);
            Assert.All(chunks, c => Assert.Equal(transaction, BitConverter.ToInt32(c, 0)));
            // The data chunks without their 4-byte headers must give back the data in order.
            Assert.Equal(data, chunks.Take(chunks.Count - 1).SelectMany(c => c.Skip(4)));
            Assert.Equal(554795, BitConverter.ToInt32(chunks.Last(), 4));
        }

        [Fact]
        public void The_language_file_named_in_the_registry_translates_controls_and_constants()
        {
            string original = TextConstants.PleaseSelectPrinterString;
            string languageFile = ServerCommunication.GetInstallDirectory("Languages\\Test.lng");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(languageFile)));
            // Each line is key=value with the English text as key; the second key is the
            // constant's value at the start of the test.
            File.WriteAllLines(languageFile, new[] { "Save=Speichern", original + "=Drucker für \"{0}\" wählen" });
            Form form = new Form();
            Button button = new Button { Text = "Save" };
            Label fixedLabel = new Label { Text = "Save", Tag = "LocalizationDisabled" };
            form.Controls.Add(button);
            form.Controls.Add(fixedLabel);
            try
            {
                // Before the registry names a language, the button keeps its English text.
                LanguageManager.TranslateControls(form, RegistryLanguageProductId.TSPrintClient);
                Assert.Equal("Save", button.Text);

                // The Language value under the user's TSPrint key names the file: "Test" selects
                // Languages\Test.lng in the install directory.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint"))
                    key.SetValue("Language", "Test");
                LanguageManager.TranslateControls(form, RegistryLanguageProductId.TSPrintClient);
                LanguageManager.TranslateConstantClass(typeof(TextConstants), RegistryLanguageProductId.TSPrintClient);

                Assert.Equal("Speichern", button.Text);
                // The tag "LocalizationDisabled" keeps a control's text unchanged.
                Assert.Equal("Save", fixedLabel.Text);
                Assert.Equal("Drucker für \"{0}\" wählen", TextConstants.PleaseSelectPrinterString);
            }
            finally
            {
                // TranslateConstantClass changes a static field that outlives this test, so its
                // value is put back.
                TextConstants.PleaseSelectPrinterString = original;
                File.Delete(languageFile);
            }
        }
    }
}
