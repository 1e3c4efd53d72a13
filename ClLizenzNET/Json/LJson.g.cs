namespace ClLizenzNET.Json
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ClLizenzNET.Models.GetLicenseResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ClLizenzNET.Models.KeyResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::ClLizenzNET.Models.GetLicenseResult>))]
    internal sealed partial class LizenzJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
