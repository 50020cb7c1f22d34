using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MDTComm
{
    /// <summary>
    /// Triple DES (ECB, PKCS7) over UTF-8 text, as the mobile protocol exchanges passwords and the
    /// device id. The key is the UTF-8 bytes of KeyText, or its MD5 hash when useHashing is set.
    /// </summary>
    public class tripleDES
    {
        private const string KeyText = "MDTComm.tripleDES.key.v1";

        private static byte[] Key(bool useHashing)
        {
            byte[] key = Encoding.UTF8.GetBytes(KeyText);
            if (!useHashing)
                return key;
            using (var md5 = MD5.Create())
                return md5.ComputeHash(key);
        }

        private static TripleDESCryptoServiceProvider Provider(bool useHashing)
        {
            return new TripleDESCryptoServiceProvider { Key = Key(useHashing), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
        }

        public byte[] Encrypt(string text, bool useHashing)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (var des = Provider(useHashing))
            using (ICryptoTransform transform = des.CreateEncryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>Reverses Encrypt(text, false), the form the protocol and the stored values use.</summary>
        public string Decrypt(byte[] data)
        {
            using (var des = Provider(false))
            using (ICryptoTransform transform = des.CreateDecryptor())
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
        }
    }

    public static class ImageTools
    {
        /// <summary>Re-encodes a stored signature image (any format System.Drawing reads) as GIF.</summary>
        public static byte[] ConvertInkToGIF(byte[] ink)
        {
            using (var input = new MemoryStream(ink))
            using (Image image = Image.FromStream(input))
            using (var output = new MemoryStream())
            {
                image.Save(output, ImageFormat.Gif);
                return output.ToArray();
            }
        }
    }

    /// <summary>One tall image holding several pages stacked top to bottom.</summary>
    public class ComboBitmap : IDisposable
    {
        private readonly Bitmap bitmap;

        public ComboBitmap(byte[] image)
        {
            using (var stream = new MemoryStream(image))
            using (Image source = Image.FromStream(stream))
                bitmap = new Bitmap(source);
        }

        /// <summary>
        /// Scales the image to the page width and cuts it into pages of width x height;
        /// the last page is padded with white.
        /// </summary>
        public List<Bitmap> Split(int width, int height)
        {
            var pages = new List<Bitmap>();
            double scale = (double)width / bitmap.Width;
            int scaledHeight = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            for (int top = 0; top < scaledHeight; top += height)
            {
                var page = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bitmap, new Rectangle(0, -top, width, scaledHeight));
                }
                pages.Add(page);
            }
            return pages;
        }

        public void Dispose()
        {
            bitmap.Dispose();
        }
    }
}
