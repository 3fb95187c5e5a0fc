// Example host for the Dalrofen DBA dashboard: interactive server components, the dashboard
// service pointed at a site's config (setting "Dba:MasterConfigPath"), and the library's route.
using Telvonex.Dalrofen.Dba.Web;
using Telvonex.Dalrofen.Dba.Web.Components;

var builder = WebApplication.CreateBuilder(args);
// Serves blazor.web.js from the build output in any environment, so `dotnet run` works as it is.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddDalrofenDbaDashboard(o => o.MasterConfigPath = builder.Configuration["Dba:MasterConfigPath"]);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapGet("/", () => Results.Redirect(DbaOverview.Route));
app.MapRazorComponents<DbaDashboardHost.Components.App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(DbaOverview).Assembly);
app.Run();
