using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);

// Registers the Core services (and the cache), then the API's own services and background jobs.
Garmerio.API.Services.SettingsService.ConfigureServices(builder.Services);
// Entities are equal by Id, so the loop check must compare references: a course read holds a copy of itself as its root.
builder.Services.AddControllers().AddNewtonsoftJson(o => o.SerializerSettings.EqualityComparer = System.Collections.Generic.ReferenceEqualityComparer.Instance);

var app = builder.Build();

// Configure must run on the registered singleton: the other services read its settings.
app.Services.GetRequiredService<Garmerio.API.Services.ISettingsService>()
    .Configure(app, app.Configuration, app.Services.GetRequiredService<Garmerio.Core.Services.ISettingsService>());

app.MapControllers();
app.Run();

public partial class Program { }
