namespace EvteNix.Entities
{
    public class Config
    {
        public string UrlBaseStorage { get; set; }
    }
}
