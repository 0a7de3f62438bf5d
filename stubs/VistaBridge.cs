/* Stand-in for VistaBridge, which hands out the shell's stock icons: the folder icon is a blank
 * placeholder. */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VistaBridge.UI
{
    public static class StockIcons
    {
        static BitmapSource _folder;

        public static BitmapSource Folder
        {
            get
            {
                if (_folder == null)
                {
                    _folder = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
                    _folder.Freeze();
                }
                return _folder;
            }
        }
    }
}
