/*
 * Sends licence requests to the licence server as URL-encoded form posts and reads the JSON
 * answers through source-generated type info. Each public method hands Post an action name, the
 * type to read and its extra fields. Post adds the common licence fields, blocks until the answer
 * arrives, deserialises it, raises OnResult and returns the parsed value. All instances share one
 * static HttpClient, so Close affects requests started by any of them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ClLizenzNET.Json;
using ClLizenzNET.Models;

namespace ClLizenzNET
{
    // Client of the licence server; its address is the appSetting "LizenzServerUrl".
    public class LicenseManager
    {
        /// <summary>
        /// Shared by every LicenseManager, so Close cancels the pending requests of all instances,
        /// not just the caller's.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Read once when the instance is built; a missing setting leaves an empty string, so the
        /// request paths then start with "/license/" and carry no host.
        /// </summary>
        private readonly string url = ConfigurationManager.AppSettings["LizenzServerUrl"] ?? "";

        /// <summary>
        /// Raised synchronously inside each call, before the method returns, so a handler sees the
        /// answer before the caller does.
        /// </summary>
        public event EventHandler<Result>? OnResult;

        /// <summary>
        /// True only when an answer was parsed and its Success is true; a body of JSON null gives
        /// false.
        /// </summary>
        public bool BookLicense(License license, string user, string computer, string guid) =>
            Post("book", license, LizenzJsonContext.Default.KeyResult, ("User", user), ("Computer", computer), ("Guid", guid))?.Success == true;

        /// <summary>
        /// The answer is discarded here, so a failed release is visible only through OnResult.
        /// </summary>
        public void FreeLicense(License license, string user, string computer, string guid) =>
            Post("free", license, LizenzJsonContext.Default.KeyResult, ("User", user), ("Computer", computer), ("Guid", guid));

        public KeyResult? GetKey(License license, string keyName) =>
            Post("key", license, LizenzJsonContext.Default.KeyResult, ("KeyName", keyName));

        /// <summary>
        /// A JSON null answer becomes an empty list, so callers never get null.
        /// </summary>
        public List<GetLicenseResult> GetLicense(License license) =>
            Post("get", license, LizenzJsonContext.Default.ListGetLicenseResult) ?? new List<GetLicenseResult>();

        public void Close() => Http.CancelPendingRequests();

        // Every call raises OnResult with the server's answer (the first item of a list).
        private T? Post<T>(string action, License license, JsonTypeInfo<T> type, params (string Name, string Value)[] fields)
        {
            // Sent with every action; a null key goes out as "", and Personal as "True" or "False"
            // from bool.ToString.
            var form = new Dictionary<string, string>
            {
                ["Key"] = license.Key ?? "", ["ProductNumber"] = license.ProductNumber,
                ["Version"] = license.Version, ["Personal"] = license.Personal.ToString(),
            };
            // Extra fields are applied last, so one with the same name as a base field, such as
            // "Key", replaces it.
            foreach (var (name, value) in fields) form[name] = value;
            // Blocks the calling thread, and the status code is not checked, so a non-JSON error
            // body makes the Deserialize below throw JsonException.
            var response = Http.PostAsync($"{url}/license/{action}", new FormUrlEncodedContent(form)).GetAwaiter().GetResult();
            var answer = JsonSerializer.Deserialize(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), type);
            // A single answer is passed on as it is, and a list passes on its first item; an empty
            // list or a null answer gives a new Result with Success false and no Errortext, e.g. a
            // body of "[]".
            OnResult?.Invoke(this, answer as Result ?? (answer as List<GetLicenseResult>)?.Find(_ => true) ?? new Result());
            return answer;
        }
    }
}
