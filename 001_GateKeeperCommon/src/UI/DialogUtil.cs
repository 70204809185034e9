/*
 * Maps a dialog type to one of four bundled icons and converts a GDI+ bitmap into a WPF image
 * through a PNG-encoded memory stream.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace GateKeeper.Common.UI {
  public static class DialogUtil {

    public static BitmapImage GetImage(DialogType type) {
      if (type == DialogType.Error) {
        return Properties.Resources.info_red.ToBitmapImage();
      } else if (type == DialogType.Info) {
        return Properties.Resources.info_blue.ToBitmapImage();
      } else if (type == DialogType.Success) {
        return Properties.Resources.info_green.ToBitmapImage();
      } else if (type == DialogType.Warning) {
        return Properties.Resources.info_yellow.ToBitmapImage();
      }
      // Any other type returns null, which leaves the dialog without an icon.
      return null;
    }

    public static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(this System.Drawing.Bitmap bmp) {
      var ms = new MemoryStream();
      bmp.Save(ms, ImageFormat.Png);
      // Rewinds the stream so the decoder reads the PNG from its first byte.
      ms.Position = 0;
      var image = new BitmapImage();
      image.BeginInit();
      // The stream is left open because, with the default cache option, the image may still read
      // from it after EndInit.
      image.StreamSource = ms;
      image.EndInit();
      return image;
    }
  }
}
