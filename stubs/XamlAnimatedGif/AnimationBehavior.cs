/*
 * Stand-in for the XamlAnimatedGif library, which is not served: only the members that the program
 * calls. Setting SourceUri on an Image decodes the GIF's frames with WPF's GifBitmapDecoder; its
 * Animator steps the Image through them with a DispatcherTimer.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, SourceUriChanged));

        private static readonly DependencyProperty AnimatorProperty = DependencyProperty.RegisterAttached(
            "Animator", typeof(Animator), typeof(AnimationBehavior));

        public static Uri GetSourceUri(Image image) => (Uri)image.GetValue(SourceUriProperty);

        public static void SetSourceUri(Image image, Uri value) => image.SetValue(SourceUriProperty, value);

        public static Animator GetAnimator(Image image) => (Animator)image.GetValue(AnimatorProperty);

        private static void SourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)d;
            GetAnimator(image)?.Pause();
            image.SetValue(AnimatorProperty, e.NewValue == null ? null : new Animator(image, (Uri)e.NewValue));
        }
    }

    public class Animator
    {
        /// <summary>
        /// Each frame shows for a fixed 100 ms in this stub, whereas XamlAnimatedGif uses each
        /// frame's own delay from the GIF.
        /// </summary>
        private const int FrameIntervalMs = 100;
        private readonly Image _image;
        private readonly ReadOnlyCollection<BitmapFrame> _frames;
        private readonly DispatcherTimer _timer;
        private int _index;

        internal Animator(Image image, Uri uri)
        {
            _image = image;
            _frames = new GifBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FrameIntervalMs) };
            _timer.Tick += (sender, e) => Show((_index + 1) % _frames.Count);
            // The stub only shows the first frame until Play is called, whereas XamlAnimatedGif
            // starts playback by itself unless AutoStart is turned off.
            Show(0);
        }

        public void Play() => _timer.Start();

        public void Pause() => _timer.Stop();

        public void Rewind() => Show(0);

        private void Show(int index)
        {
            _index = index;
            _image.Source = _frames[index];
        }
    }
}
