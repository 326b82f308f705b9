// Stand-in for the camera's dock API, a device that only the camera provides. It answers the calls
// that the service makes: PUT /Dock/api/say_hello, GET /Dock/api/get_camera_config (the uri of the
// SystemConfig XML), GET of that uri (the XML from the file named by the setting SystemConfig) and
// PUT /Dock/api/connection_ready. It listens on HTTPS with a certificate that chains to the root the
// service bundles, and on plain HTTP, which also serves as the backend that the XML names.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var systemConfig = Path.Combine(AppContext.BaseDirectory, app.Configuration["SystemConfig"] ?? "SystemConfig.xml");

app.MapPut("/Dock/api/say_hello", () => Results.Json(new { version = "1.0", api_version = "1.0" }));
app.MapGet("/Dock/api/get_camera_config", (HttpRequest request) =>
    Results.Json(new { uri = $"{request.Scheme}://{request.Host}/Dock/SystemConfig.xml" }));
app.MapGet("/Dock/SystemConfig.xml", () => Results.Text(File.ReadAllText(systemConfig), "application/xml"));
app.MapPut("/Dock/api/connection_ready", () => Results.Ok());

app.Run();
