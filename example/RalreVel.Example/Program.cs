/*
 * Boots the example app, creating the master database schema in a throwaway scope before mapping
 * authenticated, authorized controllers.
 */
using RalreVel.Core.DatabaseAccessor;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.Initialize();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<MasterDbContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
