/*
 * Holds one audio entry: its link, display name and uploader.
 */
namespace AudioUploader
{
    public class audios
    {
        public string audioLink { get; set; }
        public string audioName { get; set; }
        public string uploadedby { get; set; }
    }
}
