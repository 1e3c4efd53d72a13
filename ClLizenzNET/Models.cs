namespace ClLizenzNET.Models
{
    // The licence server's answer to every call.
    public class Result
    {
        public bool Success { get; set; }
        public string? Errortext { get; set; }
    }

    public class KeyResult : Result
    {
        public string? Key { get; set; }
    }

    // One booked seat of the licence.
    public class GetLicenseResult : Result
    {
        public string? User { get; set; }
        public string? Computer { get; set; }

        public override string ToString() => Success ? $"{User} @ {Computer}" : $"Fehler: {Errortext}";
    }
}
