// The stand-in program for the outside services (see the README): not the services themselves, but small
// working replacements on this machine. Each service is a class implementing IStandIn in a file of its own,
// mapped under its own path prefix; their data comes from the JSON file given with --data.
//   dotnet run --project stubs/ServiceStandIns -- --urls http://127.0.0.1:PORT [--data FILE.json]
namespace ServiceStandIns;

public static class StandInProgram
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in web application, every service mapped; tests start it in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var dataFile = builder.Configuration["data"];
        var data = new StandInData(dataFile is { Length: > 0 } ? File.ReadAllText(dataFile) : null);
        var app = builder.Build();
        foreach (var type in typeof(StandInProgram).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IStandIn).IsAssignableFrom(t))
                     .OrderBy(t => t.Name))
        {
            var standIn = (IStandIn)Activator.CreateInstance(type)!;
            standIn.Map(app.MapGroup("/" + standIn.Prefix), data.Section(standIn.Prefix));
        }
        return app;
    }
}

/// <summary>One outside service: its routes under /{Prefix}, its data the section {Prefix} of the data file.</summary>
public interface IStandIn
{
    string Prefix { get; }

    void Map(RouteGroupBuilder routes, System.Text.Json.Nodes.JsonObject data);
}
