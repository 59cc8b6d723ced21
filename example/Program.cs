/*
 * Converts the image file named by the first argument to greyscale and writes it to the path in
 * the second. Each pixel, read and written while the bits are locked, is replaced by an opaque
 * grey whose three channels equal its intensity.
 */
using System;
using System.Drawing;
using DllFastBitmap;

namespace DllFastBitmap.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- INPUT OUTPUT");
                return 1;
            }

            using (FastBitmap fb = new FastBitmap(new Bitmap(args[0])))
            {
                fb.Lock();
                for (int y = 0; y < fb.Height; y++)
                {
                    for (int x = 0; x < fb.Width; x++)
                    {
                        byte i = fb.GetIntensity(x, y);
                        fb.SetPixel(x, y, Color.FromArgb(i, i, i));
                    }
                }
                // Unlocking before Save lets the written pixels reach the bitmap that gets saved.
                fb.Unlock();
                fb.Save(args[1]);
            }
            return 0;
        }
    }
}
