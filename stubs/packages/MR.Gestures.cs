// Stand-in for the MR.Gestures package (touch gesture events on Xamarin.Forms views).
// Holds only the members the app calls; the phone stand-in raises the gestures.
using System;
using Xamarin.Forms;

namespace MR.Gestures
{
    public interface IGestureAware
    {
        void RaiseTapped(TapEventArgs e);
    }

    public class TapEventArgs : EventArgs
    {
        public Point Center;
        public Point[] Touches;
        public int NumberOfTaps = 1;

        /// <summary>
        /// In this stub, Touches holds just the centre given here and NumberOfTaps starts at 1;
        /// MR.Gestures fills both from the actual touch input.
        /// </summary>
        public TapEventArgs(Point center)
        {
            Center = center;
            Touches = new Point[] { center };
        }
    }

    public class PanEventArgs : EventArgs
    {
        public Point DeltaDistance;
        public Point TotalDistance;
        public Point Center;
    }

    public class PinchEventArgs : EventArgs
    {
        public double DeltaScale = 1;
        public double TotalScale = 1;
        public Point Center;
    }

    public class Image : Xamarin.Forms.Image, IGestureAware
    {
        public event EventHandler<TapEventArgs> Tapped;
        public void RaiseTapped(TapEventArgs e) { Tapped?.Invoke(this, e); }
    }

    public class Label : Xamarin.Forms.Label, IGestureAware
    {
        public event EventHandler<TapEventArgs> Tapped;
        public void RaiseTapped(TapEventArgs e) { Tapped?.Invoke(this, e); }
    }

    public class Frame : Xamarin.Forms.Frame, IGestureAware
    {
        public event EventHandler<TapEventArgs> Tapped;
        public void RaiseTapped(TapEventArgs e) { Tapped?.Invoke(this, e); }
    }

    public class AbsoluteLayout : Xamarin.Forms.AbsoluteLayout, IGestureAware
    {
        public event EventHandler<TapEventArgs> Tapped;
        public event EventHandler<PanEventArgs> Panning;
        public event EventHandler<PinchEventArgs> Pinching;
        public void RaiseTapped(TapEventArgs e) { Tapped?.Invoke(this, e); }
        public void RaisePanning(PanEventArgs e) { Panning?.Invoke(this, e); }
        public void RaisePinching(PinchEventArgs e) { Pinching?.Invoke(this, e); }
    }
}
