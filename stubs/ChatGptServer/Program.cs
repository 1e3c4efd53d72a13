// Stand-in for the ChatGPT chat-completions service, which can't be had here. Its reply is computed
// from the last message: the word count and first line of a text, or the name and size of a file part.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    if (!request.Headers.Authorization.ToString().StartsWith("Bearer ")) return Results.StatusCode(401);
    var content = (await JsonNode.ParseAsync(request.Body))!["messages"]!.AsArray().Last()!["content"]!;
    string reply;
    if (content is JsonArray parts)
    {
        var file = parts.Select(p => p!["file"]).First(f => f != null)!;
        var data = (string)file["file_data"]!;
        reply = $"Datei {file["filename"]}: {Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]).Length} Bytes";
    }
    else
    {
        var text = ((string)content!).Trim();
        reply = $"{text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length} Wörter, erste Zeile: {text.Split('\n')[0].Trim()}";
    }
    return Results.Json(new { @object = "chat.completion", choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } } });
});
app.Run();
