/*
 * Declares an empty subclass of the Xamarin.Forms button with no added behavior.
 */
using Xamarin.Forms;

namespace AudioUploader
{
    public class Button : Xamarin.Forms.Button
    {
    }
}
