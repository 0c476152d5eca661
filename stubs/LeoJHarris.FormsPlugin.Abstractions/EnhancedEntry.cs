// Stand-in for the EnhancedEntry plug-in, which no registry here serves: an Entry holding the border
// settings that only a platform's renderer would draw.
using Xamarin.Forms;

namespace LeoJHarris.FormsPlugin.Abstractions
{
    public class EnhancedEntry : Entry
    {
        public int CornerRadius { get; set; }
        public int BorderWidth { get; set; }
        public Color BorderColor { get; set; }
    }
}
