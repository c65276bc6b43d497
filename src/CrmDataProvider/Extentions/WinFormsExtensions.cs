/*
 * Small WinForms and drawing helpers: trimmed text-box text, detecting a label that shows an
 * ellipsis, and drawing one image over another into a new bitmap.
 */
using System.Drawing;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	public static class Extensions
	{
		public static string TextTrimmed(this TextBox inControl)
		{
			if (inControl != null && inControl.Text != null)
				return inControl.Text.Trim();

			return null;
		}

		public static bool IsShowingEllipsis(this Label label)
		{
			// True only when AutoEllipsis is on and the text needs more width than the label has.
			return label.AutoEllipsis && label.PreferredWidth > label.Width;
		}
	}
}

namespace Sytem.Graphics
{
	public static class Extensions
	{
		public static System.Drawing.Image OverlayWith(this Image imageBackground, Image superImpose)
		{
			return OverlayWith(imageBackground, superImpose, new Point(0, 0));
		}
		public static System.Drawing.Image OverlayWith(this Image imageBackground, Image superImpose, Point overlayPosition)
		{
			// The result has the background's size, so any part of superImpose beyond it is
			// clipped; the caller owns the new bitmap.
			System.Drawing.Image combinedImage = new Bitmap(imageBackground.Width, imageBackground.Height);
			using (var g = System.Drawing.Graphics.FromImage(combinedImage))
			{
				g.DrawImage(imageBackground, new Point(0, 0));
				g.DrawImage(superImpose, overlayPosition);
			}
			return combinedImage;
		}
	}
}
