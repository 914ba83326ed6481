/*
 * Decodes an embedded base64 logo into an image and wraps it in a borderless, transparent picture
 * box that fills its container.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenmeDex
{
    public static partial class SymenexLogo
    {
        public static Image Get()
        {
            // Malformed base64 throws FormatException here, which callers of Get must handle.
            byte[] b = Convert.FromBase64String(LogoBase64);
            // The stream stays open for the image's lifetime, as GDI+ reads from it when drawing.
            return Image.FromStream(new MemoryStream(b));
        }

        public static PictureBox PictureBox(PictureBoxSizeMode mode = PictureBoxSizeMode.Zoom)
        {
            var pb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = mode,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Any decoding or image failure is swallowed, so the box is always returned, only
            // without an image.
            try { pb.Image = Get(); } catch { }
            return pb;
        }
    }
}
