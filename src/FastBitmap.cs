/*
 * Reads and writes single pixels of a System.Drawing Bitmap through raw pointers rather than the
 * per-pixel GDI+ calls. A caller calls Lock, which locks the whole image for read/write in the
 * bitmap's own pixel format and keeps the row stride and first-row address. The caller then uses
 * the Get/Set methods, then calls Unlock or Dispose to release the lock. Every pixel accessor
 * first clamps its coordinates into the image, so out-of-range input reaches an edge pixel. The
 * byte-argument and _fast variants always step 4 bytes per pixel in B,G,R,A memory order; only the
 * Color overloads check the locked format.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;

namespace DllFastBitmap
{
    public class FastBitmap : IDisposable, ICloneable
    {
        /// <summary>
        /// The wrapped bitmap; Dispose(true) disposes it, so an instance passed to the constructor
        /// is owned by this object afterwards.
        /// </summary>
        public Bitmap _bitmap;
        /// <summary>
        /// Non-null only between Lock and Unlock; Unlock uses this to tell whether a lock is held.
        /// </summary>
        private BitmapData _bitmapData;
        /// <summary>
        /// Copied from the locked data by Lock and used by the byte-argument GetPixel and SetPixel;
        /// Unlock does not clear it.
        /// </summary>
        private int stride;
        private IntPtr scan0;

        private FastBitmap() { }

        public FastBitmap(Bitmap bitmap) { _bitmap = bitmap; }

        public FastBitmap(int width, int height, PixelFormat format)
        {
            _bitmap = new Bitmap(width, height, format);
        }

        /// <summary>
        /// The finalizer passes false, so only the lock is released and the managed bitmap is left
        /// alone.
        /// </summary>
        ~FastBitmap() { Dispose(false); }

        // IDisposable メソッド
        public void Dispose()
        {
            // Suppressing first means the finalizer will not run Dispose(false) again after this
            // explicit call.
            GC.SuppressFinalize(this);  // ガベージ コレクションにこのオブジェクトのファイナライザを 呼び出さないよう要求
            Dispose(true);     // 終了処理を実行
        }

        protected virtual void Dispose(bool disposing)
        {
            // Any held lock is released before the bitmap is disposed, and Unlock does nothing
            // when no lock is held.
            Unlock();
            if (disposing)
            {
                _bitmap.Dispose();
            }
        }
        /// <summary>
        /// オブジェクトのクローンを作成
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The private constructor leaves the lock fields unset, so the clone starts unlocked
            // and must be locked on its own.
            FastBitmap clonefb = new FastBitmap();
            clonefb._bitmap = (Bitmap)_bitmap.Clone();
            return clonefb;
        }

        /// <summary>
        /// 画像の幅を返します
        /// </summary>
        public int Width { get { return _bitmap.Width; } }

        /// <summary>
        /// 画像の高さを返します
        /// </summary>
        public int Height { get { return _bitmap.Height; } }


        /// <summary>
        /// イメージデータをロックします
        /// </summary>
        public void Lock()
        {
            // The rectangle covers the full image, so stride and scan0 describe every row.
            _bitmapData = _bitmap.LockBits(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height), ImageLockMode.ReadWrite, _bitmap.PixelFormat);
            stride = _bitmapData.Stride;
            scan0 = _bitmapData.Scan0;
        }


		/// <summary>
		/// ビットマップからピクセルを取得(fast version)
		/// x , yが画像サイズを超えないように細心の注意を払うこと
		/// </summary>
		/// <param name="x">x座標</param>
		/// <param name="y">y座標</param>
		/// <param name="aa">alpha</param>
		/// <param name="rr">red</param>
		/// <param name="gg">green</param>
		/// <param name="bb">blue</param>
		public unsafe void GetPixel(int x, int y, out byte aa, out byte rr, out byte gg, out byte bb)
        {
            // Clamping example for a width of 100: x = -3 becomes 0 and x = 150 becomes 99, so the
            // pointer stays inside the locked rows.
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }

            // Row-major offset: for stride 400 (a 100-pixel 32bpp row), x = 5 and y = 2 give 2*400
            // + 5*4 = 820 bytes past scan0.
            byte* p = (byte*)scan0 + y * stride + x * 4;
            aa = p[3];
            rr = p[2];
            gg = p[1];
            bb = p[0];
        }

        // 32bpp画像以外の場合の挙動は未検証です
        public unsafe Color GetPixel_fast(int x, int y)
        {
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }

            // Reads through the locked data directly, so Lock must have been called; the 4-byte
            // step is used whatever the format.
            byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 4;
            return Color.FromArgb(p[3], p[2], p[1], p[0]);
        }

        /// <summary>
        /// ビットマップからピクセルを取得
        /// </summary>
        /// <param name="x">x座標</param>
        /// <param name="y">y座標</param>
        /// <returns>色</returns>
        public unsafe Color GetPixel(int x, int y)
        {
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }

            // The three 32-bit formats share the 4-byte B,G,R,A layout, so one branch serves all
            // of them.
            if (_bitmapData.PixelFormat == PixelFormat.Format32bppArgb || _bitmapData.PixelFormat == PixelFormat.Format32bppRgb || _bitmapData.PixelFormat == PixelFormat.Format32bppPArgb)
            {
                byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 4;
                return Color.FromArgb(p[3], p[2], p[1], p[0]);
            }
            else if (_bitmapData.PixelFormat == PixelFormat.Format24bppRgb)
            {
                // 24bpp pixels are 3 bytes B,G,R with no alpha, so the Color is built with full
                // opacity.
                byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 3;
                return Color.FromArgb(p[2], p[1], p[0]);
            }
            // Any other locked format yields Color.Empty instead of reading memory.
            return Color.Empty;
        }


        /// <summary>
        /// ビットマップにピクセルを描画(fast version)
        /// pixelformatは適切にセットしてください　
        /// </summary>
        public unsafe void SetPixel_fast(int x, int y, Color c)
        {
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }

            // Writes all four bytes, alpha included, at the 4-byte step regardless of the locked
            // format.
            byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 4;
            p[0] = c.B;
            p[1] = c.G;
            p[2] = c.R;
            p[3] = c.A;
        }

        /// <summary>
        /// ビットマップにピクセルを描画(fast version)
        /// x , yが画像サイズを超えないように細心の注意を払うこと
        /// </summary>
        /// <param name="x">x座標</param>
        /// <param name="y">y座標</param>
        /// <param name="aa">alpha</param>
        /// <param name="rr">red</param>
        /// <param name="gg">green</param>
        /// <param name="bb">blue</param>
        public unsafe void SetPixel(int x, int y, byte aa, byte rr, byte gg, byte bb)
        {
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }


            // Uses the cached stride and scan0 from Lock, so the bitmap must be locked when this
            // is called.
            byte* p = (byte*)scan0 + y * stride + x * 4;
            p[0] = bb;
            p[1] = gg;
            p[2] = rr;
            p[3] = aa;

        }

        /// <summary>
        /// ビットマップにピクセルを描画
        /// </summary>
        /// <param name="x">x座標</param>
        /// <param name="y">y座標</param>
        /// <param name="c">色</param>
        public unsafe void SetPixel(int x, int y, Color c)
        {
            if (x < 0) { x = 0; }
            if (x >= _bitmap.Width - 1) { x = _bitmap.Width - 1; }
            if (y < 0) { y = 0; }
            if (y >= _bitmap.Height - 1) { y = _bitmap.Height - 1; }

            // Exceptions are written to the console and rethrown, so a write that fails is not
            // taken for done.
            try
            {
                // Only 32bppArgb, 32bppRgb, 32bppPArgb and 24bppRgb are written; for any other format
                // the pixel memory is left unchanged.
                if (_bitmapData.PixelFormat == PixelFormat.Format32bppArgb || _bitmapData.PixelFormat == PixelFormat.Format32bppRgb || _bitmapData.PixelFormat == PixelFormat.Format32bppPArgb)
                {
                    byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 4;
                    p[0] = c.B;
                    p[1] = c.G;
                    p[2] = c.R;
                    p[3] = c.A;
                }
                else if (_bitmapData.PixelFormat == PixelFormat.Format24bppRgb)
                {
                    byte* p = (byte*)_bitmapData.Scan0 + y * _bitmapData.Stride + x * 3;
                    p[0] = c.B;
                    p[1] = c.G;
                    p[2] = c.R;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Goes through the format-checking GetPixel, so Lock must be called first; an unsupported
        /// format gives the intensity of Color.Empty.
        /// </summary>
        public byte GetIntensity(int x, int y)
        {
            Color c = GetPixel(x, y);
            // Weighted luma with +.5 to round on the byte cast; the weights sum to 1, so R = G = B
            // = 100 gives 100.5, which truncates to 100.
            return (byte)(c.R * .3 + c.G * .59 + c.B * .11 + .5);
        }

        /// <summary>
        /// イメージデータをアンロックします
        /// </summary>
        public void Unlock()
        {
            if (_bitmapData != null)
            {
                // Unlocking writes the pixel changes back to the bitmap; clearing the field lets a
                // second call pass without effect.
                _bitmap.UnlockBits(_bitmapData);
                _bitmapData = null;
            }
        }

        /// <summary>
        /// 指定したファイルに画像を保存します。
        /// </summary>
        /// <param name="filename">ファイル名</param>
        public void Save(string filename, ImageFormat format)
        {
            // Saves the wrapped bitmap as it stands, so pixel edits should be unlocked before
            // saving.
            _bitmap.Save(filename, format);
        }

        /// <summary>
        /// 指定したファイルに画像を保存します。
        /// </summary>
        /// <param name="filename">ファイル名</param>
        public void Save(string filename)
        {
            _bitmap.Save(filename);
        }
    }
}
