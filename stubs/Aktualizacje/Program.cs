// Stand-in for the product's update and feedback server (aktualizacje.example), served on this
// machine over HTTPS: version.json and test/version.json from its data folder, and the feedback
// form's POST /changelog/uwagi.php, checked and stored as a file in the data folder.
//   dotnet Aktualizacje.dll <dane> <cert.pem> <klucz.pem> [port]
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string dane = Path.GetFullPath(args[0]);
int port = args.Length > 3 ? int.Parse(args[3]) : 443;
var b = WebApplication.CreateBuilder();
b.Logging.ClearProviders();
b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]))));
var app = b.Build();

IResult Plik(string nazwa)
{
    string p = Path.Combine(dane, nazwa);
    return File.Exists(p) ? Results.Text(File.ReadAllText(p), "application/json") : Results.NotFound();
}

app.MapGet("/version.json", () => Plik("version.json"));
app.MapGet("/test/version.json", () => Plik(Path.Combine("test", "version.json")));

app.MapPost("/changelog/uwagi.php", async (HttpRequest r) =>
{
    string tekst = await new StreamReader(r.Body).ReadToEndAsync();
    string? blad = Sprawdz(tekst);
    if (blad != null) return Results.Json(new { ok = false, blad });
    string kat = Path.Combine(dane, "uwagi");
    Directory.CreateDirectory(kat);
    File.WriteAllText(Path.Combine(kat, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json"), tekst);
    return Results.Json(new { ok = true });
});

app.Run();

// Powod odrzucenia albo null, gdy zgloszenie jest w porzadku.
static string? Sprawdz(string tekst)
{
    JsonElement z;
    try { z = JsonDocument.Parse(tekst).RootElement; }
    catch (JsonException) { return "niepoprawny JSON"; }
    string Pole(string n) => z.ValueKind == JsonValueKind.Object && z.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    if (Pole("hp").Length > 0) return "odrzucone przez filtr antyspamowy";
    if (Pole("token").Length == 0) return "brak tokenu";
    var obrazki = z.TryGetProperty("obrazki", out var o) && o.ValueKind == JsonValueKind.Array ? o.EnumerateArray().ToList() : new List<JsonElement>();
    if (Pole("tresc").Length == 0 && obrazki.Count == 0) return "pusta uwaga: brak treści i zrzutów";
    if (Pole("tresc").Length > 2000) return "treść dłuższa niż 2000 znaków";
    if (obrazki.Count > 3) return "najwyżej 3 zrzuty";
    foreach (var ob in obrazki)
    {
        byte[] bajty;
        try { bajty = Convert.FromBase64String(ob.GetString() ?? ""); }
        catch (FormatException) { return "zrzut nie jest w base64"; }
        if (bajty.Length > 3 * 1024 * 1024) return "zrzut większy niż 3 MiB";
    }
    return null;
}
