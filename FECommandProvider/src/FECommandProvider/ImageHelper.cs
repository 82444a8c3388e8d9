using System.Drawing;
using System.IO;

namespace FECommandProvider
{
    public class ImageHelper
    {
        /// <summary>
        /// Loads the picture and scales it to width x height; the file is read through a stream so
        /// the path may use the device's backslashes.
        /// </summary>
        public static Bitmap Resize(string file, int width, int height)
        {
            using (FileStream fs = File.OpenRead(file))
            using (Bitmap orig = new Bitmap(fs))
            {
                Bitmap resized = new Bitmap(width, height);
                using (Graphics gr = Graphics.FromImage(resized))
                {
                    gr.DrawImage(orig, new Rectangle(0, 0, width, height), new Rectangle(0, 0, orig.Width, orig.Height), GraphicsUnit.Pixel);
                }
                return resized;
            }
        }
    }
}
