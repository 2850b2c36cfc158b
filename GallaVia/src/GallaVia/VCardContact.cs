namespace GallaVia
{
    /// <summary>
    /// One contact card as read by TVCardConvert; absent fields are empty strings.
    /// </summary>
    public class VCardContact
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Organization { get; set; }
    }
}
