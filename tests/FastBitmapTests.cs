/*
 * xUnit tests for the FastBitmap wrapper, covering pixel reads and writes, 24bpp row padding, edge
 * clamping, indexed formats, intensity, locking, cloning, saving and disposal. Most tests build a
 * small bitmap, lock it and go through the wrapper. They then unlock and check the result with the
 * underlying _bitmap's own GetPixel, so both the locked access and the write-back into the bitmap
 * are verified.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DllFastBitmap;
using Xunit;

namespace DllFastBitmap.Tests
{
    public class FastBitmapTests
    {
        /// <summary>
        /// Alpha 200 is not opaque, so the round trips also prove that alpha is kept and not forced
        /// to 255. Comparisons use ToArgb because Color equality also compares naming state, not
        /// just the packed value.
        /// </summary>
        private static readonly Color Sample = Color.FromArgb(200, 10, 20, 30);

        [Fact]
        public void ReadsAPixelOfAWrappedBitmapInEveryForm()
        {
            Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format32bppArgb);
            bitmap.SetPixel(1, 1, Sample);
            using (FastBitmap fb = new FastBitmap(bitmap))
            {
                fb.Lock();
                // The checked and fast reads must agree on the same pixel.
                Assert.Equal(Sample.ToArgb(), fb.GetPixel(1, 1).ToArgb());
                Assert.Equal(Sample.ToArgb(), fb.GetPixel_fast(1, 1).ToArgb());
                byte a, r, g, b;
                // The out overload splits the pixel into bytes in A, R, G, B order.
                fb.GetPixel(1, 1, out a, out r, out g, out b);
                Assert.Equal(new byte[] { 200, 10, 20, 30 }, new[] { a, r, g, b });
            }
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format32bppRgb)]
        public void SetPixelFromAColorWritesA32bppBitmap(PixelFormat format)
        {
            // The colour is opaque so one expectation holds for both formats, including
            // Format32bppRgb, which reads back as opaque.
            using (FastBitmap fb = new FastBitmap(2, 2, format))
            {
                fb.Lock();
                fb.SetPixel(1, 1, Color.FromArgb(255, 5, 6, 7));
                fb.Unlock();
                Assert.Equal(Color.FromArgb(255, 5, 6, 7).ToArgb(), fb._bitmap.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void SetPixelFastAndFromBytesWriteThePixel()
        {
            using (FastBitmap fb = new FastBitmap(3, 2, PixelFormat.Format32bppArgb))
            {
                fb.Lock();
                fb.SetPixel_fast(0, 1, Sample);
                fb.SetPixel(2, 0, 200, 10, 20, 30);
                fb.Unlock();
                Assert.Equal(Sample.ToArgb(), fb._bitmap.GetPixel(0, 1).ToArgb());
                Assert.Equal(Sample.ToArgb(), fb._bitmap.GetPixel(2, 0).ToArgb());
            }
        }

        [Fact]
        public void A24bppBitmapWithPaddedRowsIsReadAndWrittenByStride()
        {
            // 10 pixels * 3 bytes = 30, so each row is padded to a stride of 32.
            using (FastBitmap fb = new FastBitmap(10, 2, PixelFormat.Format24bppRgb))
            {
                Assert.Equal(10, fb.Width);
                Assert.Equal(2, fb.Height);
                fb.Lock();
                // Pixel (9,1) is the last in the second row. With a stride of 32 its offset is 32
                // + 27 = 59, while an unpadded row of 30 would put it at 57.
                fb.SetPixel(9, 1, Color.FromArgb(1, 2, 3));
                // A 24bpp pixel has no alpha and is expected to read back with alpha 255.
                Assert.Equal(Color.FromArgb(255, 1, 2, 3), fb.GetPixel(9, 1));
                fb.Unlock();
                Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), fb._bitmap.GetPixel(9, 1).ToArgb());
                // The first pixel of that row stays black, so the write did not spill into the
                // row's start.
                Assert.Equal(Color.Black.ToArgb(), fb._bitmap.GetPixel(0, 1).ToArgb());
            }
        }

        [Fact]
        public void CoordinatesOutOfRangeSnapToTheEdge()
        {
            using (FastBitmap fb = new FastBitmap(3, 2, PixelFormat.Format32bppArgb))
            {
                fb.Lock();
                // On a 3x2 bitmap, (-5,9) clamps to (0,1).
                fb.SetPixel(-5, 9, Sample);
                Assert.Equal(Sample.ToArgb(), fb.GetPixel(0, 1).ToArgb());
                // (9,-5) clamps to (2,0). The reads below clamp (-1,7) back to (0,1) and (7,-1) to
                // (2,0).
                fb.SetPixel_fast(9, -5, Sample);
                Assert.Equal(Sample.ToArgb(), fb.GetPixel(-1, 7).ToArgb());
                Assert.Equal(Sample.ToArgb(), fb.GetPixel_fast(7, -1).ToArgb());
                fb.Unlock();
                Assert.Equal(Sample.ToArgb(), fb._bitmap.GetPixel(2, 0).ToArgb());
            }
        }

        [Fact]
        public void GetPixelGivesColorEmptyForAnIndexedFormat()
        {
            using (FastBitmap fb = new FastBitmap(4, 2, PixelFormat.Format8bppIndexed))
            {
                fb.Lock();
                // An indexed format has no direct colour per pixel, and GetPixel is expected to
                // give Color.Empty.
                Assert.Equal(Color.Empty, fb.GetPixel(1, 1));
            }
        }

        [Fact]
        public void GetIntensityRoundsTheWeightedGrey()
        {
            using (FastBitmap fb = new FastBitmap(2, 1, PixelFormat.Format32bppArgb))
            {
                fb.Lock();
                fb.SetPixel(0, 0, Color.Red);
                fb.SetPixel(1, 0, Color.White);
                // Pure red is expected at 77 and white at 255, pinning the red weight, the
                // rounding and the top of the range.
                Assert.Equal(77, fb.GetIntensity(0, 0));
                Assert.Equal(255, fb.GetIntensity(1, 0));
            }
        }

        [Fact]
        public void UnlockTwiceIsHarmlessAndTheBitsLockAgain()
        {
            using (FastBitmap fb = new FastBitmap(2, 2, PixelFormat.Format32bppArgb))
            {
                fb.Lock();
                fb.Unlock();
                // A second Unlock on an already unlocked bitmap must not throw, and a later Lock
                // must still work.
                fb.Unlock();
                fb.Lock();
                fb.SetPixel(1, 0, Sample);
                fb.Unlock();
                Assert.Equal(Sample.ToArgb(), fb._bitmap.GetPixel(1, 0).ToArgb());
            }
        }

        [Fact]
        public void CloneIsAnIndependentUnlockedCopy()
        {
            using (FastBitmap fb = new FastBitmap(2, 2, PixelFormat.Format32bppArgb))
            {
                fb.Lock();
                fb.SetPixel(0, 0, Sample);
                fb.Unlock();
                // The clone is taken while unlocked and starts unlocked, which is why it is locked
                // before use.
                using (FastBitmap copy = (FastBitmap)fb.Clone())
                {
                    copy.Lock();
                    Assert.Equal(Sample.ToArgb(), copy.GetPixel(0, 0).ToArgb());
                    copy.SetPixel(0, 0, Color.Blue);
                    copy.Unlock();
                    // The original keeps Sample, showing the copy writes to its own pixels.
                    Assert.Equal(Sample.ToArgb(), fb._bitmap.GetPixel(0, 0).ToArgb());
                }
            }
        }

        [Fact]
        public void SavesInTheGivenFormatAndInTheBitmapsOwn()
        {
            // GetTempFileName creates empty files. The finally block removes both even if an
            // assertion fails.
            string given = Path.GetTempFileName();
            string own = Path.GetTempFileName();
            try
            {
                using (FastBitmap fb = new FastBitmap(2, 2, PixelFormat.Format24bppRgb))
                {
                    fb.Lock();
                    fb.SetPixel(1, 1, Color.FromArgb(10, 20, 30));
                    fb.Unlock();
                    fb.Save(given, ImageFormat.Bmp);
                }
                using (FastBitmap loaded = new FastBitmap(new Bitmap(given)))
                {
                    Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), loaded._bitmap.GetPixel(1, 1).ToArgb());
                    // Without a format argument, Save uses the format of the loaded bitmap, here
                    // BMP.
                    loaded.Save(own);
                }
                // Both files must start with the BMP signature "BM".
                Assert.Equal("BM", File.ReadAllText(given).Substring(0, 2));
                Assert.Equal("BM", File.ReadAllText(own).Substring(0, 2));
            }
            finally
            {
                File.Delete(given);
                File.Delete(own);
            }
        }

        [Fact]
        public void DisposeUnlocksAndDisposesTheBitmap()
        {
            Bitmap bitmap = new Bitmap(2, 2, PixelFormat.Format32bppArgb);
            FastBitmap fb = new FastBitmap(bitmap);
            fb.Lock();
            fb.Dispose();
            // Dispose is called while still locked. Afterwards the wrapped Bitmap is disposed, and
            // GDI+ throws ArgumentException on reading its Width.
            Assert.Throws<ArgumentException>(() => bitmap.Width);
        }
    }
}
