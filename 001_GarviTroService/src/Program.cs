using GarviTro.Service;
using GarviTro.Service.Services;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

builder.Services.AddWindowsService(options => options.ServiceName = "GarviTroService");

builder.Services.AddSingleton<CredentialStore>();
builder.Services.AddSingleton<SystemInfoCollector>();
builder.Services.AddSingleton<ApiClient>();
builder.Services.AddSingleton<IpcServer>();
builder.Services.AddSingleton<CommandProcessor>();
builder.Services.AddSingleton<AutoUpdater>();
builder.Services.AddHostedService<Worker>();

builder.Build().Run();
