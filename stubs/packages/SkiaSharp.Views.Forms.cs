// Stand-in for the SkiaSharp.Views.Forms package (a Xamarin.Forms view drawn with SkiaSharp).
// Holds only the members the app calls: painting goes to a raster surface the size of the view.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKSurface Surface { get; private set; }
        public SKImageInfo Info { get; private set; }

        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKSize CanvasSize { get; private set; }

        // last painted image
        public SKImage Snapshot { get; private set; }

        public void InvalidateSurface()
        {
            int w = (int)Math.Round(Width);
            int h = (int)Math.Round(Height);
            if (w <= 0 || h <= 0)
                return;
            var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info))
            {
                CanvasSize = new SKSize(w, h);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                var old = Snapshot;
                Snapshot = surface.Snapshot();
                old?.Dispose();
            }
        }
    }
}
