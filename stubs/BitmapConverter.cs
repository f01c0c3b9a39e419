// OpenCvSharp4.Extensions の BitmapConverter の代わり (スタブ)。
// OpenCvSharp4.Extensions パッケージは入手できないため、matchTemplate が呼ぶ ToMat(Bitmap) だけを実装します。
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// ビットマップのアクティブなフレームを 8bit 3チャンネル(BGR)の Mat に変換します。
        /// ピクセルフォーマットが異なる画像でも同じ型の Mat になるので、そのままマッチングできます。
        /// </summary>
        public static Mat ToMat(Bitmap src)
        {
            var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                using (var view = Mat.FromPixelData(src.Height, src.Width, MatType.CV_8UC3, data.Scan0, data.Stride))
                {
                    return view.Clone();
                }
            }
            finally
            {
                src.UnlockBits(data);
            }
        }
    }
}
