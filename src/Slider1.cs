using System;
using Xamarin.Forms;

namespace AudioUploader
{
    /// <summary>
    /// A Slider that raises TouchDown when a drag starts and TouchUp when it ends.
    /// </summary>
    public class Slider1 : Slider
    {
        public event EventHandler TouchDown;
        public event EventHandler TouchUp;

        public Slider1()
        {
            DragStarted += (sender, e) => TouchDown?.Invoke(this, e);
            DragCompleted += (sender, e) => TouchUp?.Invoke(this, e);
        }
    }
}
