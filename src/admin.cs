/*
 * Two settable strings, mailId and password, that make up one stored record.
 */
namespace AudioUploader
{
    public class admin
    {
        public string mailId { get; set; }
        public string password { get; set; }
    }
}
