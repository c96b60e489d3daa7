using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace dalnenix.lc.ui.control
{
    /// <summary>
    /// An Image that shows a System.Drawing.Bitmap and, when the bitmap has several frames (an
    /// animated GIF), plays them through ImageAnimator.
    /// </summary>
    public class AnimatedImageElement : System.Windows.Controls.Image
    {
        private Bitmap bitmap;

        /// <summary>
        /// Null until set. Setting it stops the animation of the previous bitmap.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                return this.bitmap;
            }
            set
            {
                if (this.bitmap != null)
                {
                    ImageAnimator.StopAnimate(this.bitmap, OnFrameChanged);
                }
                this.bitmap = value;
                if (value != null && ImageAnimator.CanAnimate(value))
                {
                    ImageAnimator.Animate(value, OnFrameChanged);
                }
                ShowFrame();
            }
        }

        /// <summary>
        /// ImageAnimator calls this on its own thread; the frame is shown through the Dispatcher.
        /// </summary>
        private void OnFrameChanged(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ShowFrame));
        }

        private void ShowFrame()
        {
            if (this.bitmap == null)
            {
                this.Source = null;
                return;
            }
            ImageAnimator.UpdateFrames(this.bitmap);
            using (MemoryStream stream = new MemoryStream())
            {
                this.bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                this.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
