using Talvetro.Host;

var builder = TalvetroStartup.CreateTalvetroBuilder(args);

// Register server-mode services.
TalvetroStartup.AddTalvetro(builder, TalvetroHostMode.Server);

// All services must be registered before Build; the container is fixed afterwards.
var app = builder.Build();

// Configure server-mode pipeline and routes.
TalvetroStartup.UseTalvetro(app, TalvetroHostMode.Server);

app.Run();
