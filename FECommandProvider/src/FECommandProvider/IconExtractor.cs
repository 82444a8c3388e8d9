using System;
using System.Drawing;
using BelteNo;
using BelteNo.Win32API;

namespace FECommandProvider
{
    public class IconExtractor
    {
        /// <summary>
        /// Extracts a icon of the specified size from a .ico, .exe or .dll file
        /// </summary>
        /// <param name="file">File to extract from</param>
        /// <param name="large">Large/Small icon</param>
        /// <returns>Icon</returns>
        public static System.Drawing.Icon ExtractIconFromExe(string file, bool large)
        {
            // Index 0 selects the first icon in the file.
            return ExtractIconFromExe(file, large, 0);
        }

        /// <summary>
        /// Extracts a icon of the specified size from a .ico, .exe or .dll file
        /// </summary>
        /// <param name="file">File to extract from</param>
        /// <param name="large">Large/Small icon</param>
        /// <param name="index">Index</param>
        /// <returns>Icon</returns>
        public static Icon ExtractIconFromExe(string file, bool large, int index)
        {
            int numIcons = 0;
            IntPtr[] phiconSmall = new IntPtr[1] { IntPtr.Zero };
            IntPtr[] phiconLarge = new IntPtr[1] { IntPtr.Zero };

            try
            {
                // For small icons the output arrays are swapped, so the requested size always
                // lands in phiconLarge[0], the only handle returned.
                if (large)
                    numIcons = Win32.ExtractIconEx(file, index, phiconLarge, phiconSmall, 1);
                else
                    numIcons = Win32.ExtractIconEx(file, index, phiconSmall, phiconLarge, 1);

                if (numIcons > 0 && phiconLarge[0] != IntPtr.Zero)
                {
                    // The icon is cloned because both native handles are destroyed in the finally
                    // block.
                    return (Icon)Icon.FromHandle(phiconLarge[0]).Clone();
                }
                else
                {
                    // Null when the file has no icon at that index.
                    return null;
                }

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as ApplicationException with the cause as inner
                // exception.
                throw new ApplicationException("Could not extract icon", ex);
            }
            finally
            {
                foreach (IntPtr ptr in phiconLarge)
                    if (ptr != IntPtr.Zero)
                        Win32.DestroyIcon(ptr);

                foreach (IntPtr ptr in phiconSmall)
                    if (ptr != IntPtr.Zero)
                        Win32.DestroyIcon(ptr);
            }
        }

        /// <summary>
        /// Convert an icon into a bitmap
        /// </summary>
        /// <param name="icon">Icon</param>
        /// <returns>Bitmap</returns>
        public static Bitmap GetBitmap(Icon icon)
        {
            // The caller owns the returned bitmap; the icon is only drawn onto it.
            Bitmap bmp = new Bitmap(icon.Width, icon.Height);
            Graphics g = Graphics.FromImage(bmp);
            g.DrawIcon(icon, 0, 0);
            g.Dispose();
            return bmp;
        }
    }
}
