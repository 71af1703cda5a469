namespace EvteNix.Entities
{
    public class Login
    {
        public string Token { get; set; }
        public string UrlSc { get; set; }
    }
}
