/*
 * Five settable strings, mailId, password, address, name and phone, that make up one stored user
 * record.
 */
namespace AudioUploader
{
    public class users
    {
        public string mailId { get; set; }
        public string password { get; set; }
        public string address { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
    }
}
