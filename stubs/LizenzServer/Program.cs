// Stand-in for the maker's licence server, which can't be had here. It serves the routes that
// ClLizenzNET's LicenseManager calls and ALWAYS refuses: no seat is booked, no key handed out.
var app = WebApplication.Create(args);
var refusal = new { Success = false, Errortext = "Lizenzserver-Stellvertreter: keine Lizenz verfügbar." };
var pascalCase = new System.Text.Json.JsonSerializerOptions();
app.MapPost("/license/{action:regex(^(book|free|key)$)}", () => Results.Json(refusal, pascalCase));
app.MapPost("/license/get", () => Results.Json(new[] { refusal }, pascalCase));
app.Run();
