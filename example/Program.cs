/*
 * Builds and runs the site: registers the CMS, the CymeVex plugin and MVC controllers, initializes
 * the CMS, then routes EPiServer/Cymevex.Plugins.Optimizely/{controller}/{action} to controllers.
 */
using Cymevex.Plugins.Optimizely;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCms();
builder.Services.AddCymevexPlugin();
builder.Services.AddControllers();

var app = builder.Build();
app.Services.InitializeCms();
app.MapControllerRoute("cymevex", "EPiServer/Cymevex.Plugins.Optimizely/{controller}/{action}");
app.Run();
