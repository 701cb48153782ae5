/*
 * Decodes an image's raw bytes once and caches the result, failures included, against the
 * ForeignImage object so that later calls return at once. Decoding first passes the bytes to GDI+
 * unchanged. If that fails and the bytes start with a known DIB header size, a bitmap file header
 * is placed in front and the load is tried again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using MiriTor.Core;

namespace MiriTor.Core.Render
{
    /// <summary>Decodes the raster formats Visio stores, including bitmaps GDI+ won't load directly.</summary>
    public static class ImageDecoder
    {
        /// <summary>
        /// An entry is dropped once its ForeignImage key is collected, so the cache does not keep
        /// the key alive.
        /// </summary>
        static readonly ConditionalWeakTable<ForeignImage, Holder> Cache = new ConditionalWeakTable<ForeignImage, Holder>();
        sealed class Holder { public Image Image; public bool Failed; }

        /// <summary>Null when the bytes can't be decoded.</summary>
        public static Image Get(ForeignImage fi)
        {
            if (fi?.Data == null || fi.Data.Length < 8) return null;
            var h = Cache.GetValue(fi, _ => new Holder());
            // Locking the per-image holder lets concurrent callers share one decode, and a stored
            // failure stops retries.
            lock (h)
            {
                if (h.Image != null || h.Failed) return h.Image;
                h.Image = Decode(fi);
                h.Failed = h.Image == null;
                if (h.Failed) Log.D("image", "could not decode " + fi.Kind + " " + fi.Ext + " (" + fi.Data.Length + " bytes)");
                return h.Image;
            }
        }

        static Image Decode(ForeignImage fi)
        {
            var d = fi.Data;
            var img = TryLoad(d);
            if (img != null) return img;

            // Visio commonly stores BMPs *without* the 14-byte BITMAPFILEHEADER. GDI+ won't load that, so we
            // rebuild the header ourselves from the DIB: 'BM' + size + reserved + offset-to-pixels.
            if (d.Length > 40)
            {
                int dibSize = BitConverter.ToInt32(d, 0);
                bool dib = dibSize == 40 || dibSize == 108 || dibSize == 124 || dibSize == 12;
                if (dib)
                {
                    int bits = dibSize == 12 ? BitConverter.ToInt16(d, 10) : BitConverter.ToInt16(d, 14);
                    int clrUsed = dibSize == 12 ? 0 : BitConverter.ToInt32(d, 32);
                    int compression = dibSize == 12 ? 0 : BitConverter.ToInt32(d, 16);
                    // Images of 8 bits or fewer with a zero colour count get 2^bits palette
                    // entries. Example: 8 bits with a 40-byte header gives 256×4 = 1024 bytes, so
                    // the pixel offset is 14+40+1024 = 1078.
                    if (clrUsed == 0 && bits <= 8) clrUsed = 1 << bits;
                    // 12-byte core headers use 3-byte palette entries; compression 3 with a
                    // 40-byte header adds three 4-byte colour masks.
                    int palette = clrUsed * (dibSize == 12 ? 3 : 4) + (compression == 3 && dibSize == 40 ? 12 : 0);
                    var file = new byte[14 + d.Length];
                    file[0] = 0x42; file[1] = 0x4D;                                   // 'BM'
                    BitConverter.GetBytes(file.Length).CopyTo(file, 2);               // file size
                    BitConverter.GetBytes(14 + dibSize + palette).CopyTo(file, 10);   // pixel offset
                    Buffer.BlockCopy(d, 0, file, 14, d.Length);
                    img = TryLoad(file);
                    if (img != null) return img;
                }
            }
            return null;
        }

        static Image TryLoad(byte[] d)
        {
            // Any load exception yields null. The stream is left open because GDI+ reads from it
            // for the image's lifetime.
            try { return Image.FromStream(new MemoryStream(d, false), false, false); }
            catch { return null; }
        }
    }
}
