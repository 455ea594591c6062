// Stand-in for WPF's System.Windows.Media.Imaging.BitmapImage, which belongs to Capture One's renderer
// and does not run under Mono. It holds the stream and decodes nothing.
using System.IO;

namespace System.Windows.Media.Imaging
{
    public class BitmapImage
    {
        public Stream StreamSource { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
