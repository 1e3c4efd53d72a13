namespace ClLizenzNET
{
    public class License
    {
        public License(string? key, string productNumber, string version, bool personal)
        {
            Key = key;
            ProductNumber = productNumber;
            Version = version;
            Personal = personal;
        }

        public string? Key { get; }
        public string ProductNumber { get; }
        public string Version { get; }

        // The key is the user's personal licence (the program note kept in the settings).
        public bool Personal { get; }
    }
}
