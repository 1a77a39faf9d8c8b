// Stand-in for the WpfAnimatedGif package (not served by the NuGet registry here): only the
// ImageBehavior.SetAnimatedSource that ConverterFWTool calls, written from that call.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        /// <summary>
        /// Shows the source on the image; a GIF with several frames is played on it in a loop,
        /// each frame for the delay that its metadata gives.
        /// </summary>
        public static void SetAnimatedSource(Image image, ImageSource source)
        {
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = source;

            BitmapImage bitmap = source as BitmapImage;
            if (bitmap == null || bitmap.UriSource == null)
                return;

            Uri uri = (bitmap.UriSource.IsAbsoluteUri || bitmap.BaseUri == null) ? bitmap.UriSource : new Uri(bitmap.BaseUri, bitmap.UriSource);
            GifBitmapDecoder decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad) as GifBitmapDecoder;
            if (decoder == null || decoder.Frames.Count < 2)
                return;

            int width = Query(decoder.Metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
            int height = Query(decoder.Metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);

            ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
            TimeSpan time = TimeSpan.Zero;
            BitmapSource previous = null;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                BitmapMetadata metadata = frame.Metadata as BitmapMetadata;

                // A frame may cover only part of the picture, so it is drawn over the previous one.
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    if (previous != null)
                        dc.DrawImage(previous, new Rect(0, 0, width, height));
                    dc.DrawImage(frame, new Rect(Query(metadata, "/imgdesc/Left", 0), Query(metadata, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight));
                }
                RenderTargetBitmap composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();
                previous = composed;

                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(composed, KeyTime.FromTimeSpan(time)));

                // The delay is given in hundredths of a second.
                int delay = Query(metadata, "/grctlext/Delay", 0);
                time += TimeSpan.FromMilliseconds((delay > 0 ? delay : 10) * 10);
            }

            animation.Duration = time;
            animation.RepeatBehavior = RepeatBehavior.Forever;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        private static int Query(BitmapMetadata metadata, string query, int defaultValue)
        {
            object value = (metadata != null && metadata.ContainsQuery(query)) ? metadata.GetQuery(query) : null;
            return value != null ? Convert.ToInt32(value) : defaultValue;
        }
    }
}
