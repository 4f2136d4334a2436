/*
 * Example host site for the add-on, on the CMS stand-in in stubs/EPiServer. The stand-in's AddCms
 * runs the add-on's own initialization module, so the add-on registers itself; the site then gets
 * a seeded start page in en, sv and de. The encryption key in appsettings.json is a development
 * value for this example only.
 */
using Cheapskate.AITranslator.Example;
using Cheapskate.AITranslator.Infrastructure.Episerver;
using EPiServer.Web;

var builder = WebApplication.CreateBuilder(args);
builder.AddCms();

var app = builder.Build();
ExampleSite.Seed(app.Services);
app.UseAuthentication();
app.UseAuthorization();
app.UseCheapskateAiTranslatorDashboard();
app.MapControllers();
app.MapCms();
app.Run();

public partial class Program;
