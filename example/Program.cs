// Does the host's part, as AMP would: creates the module, applies the settings given as Section.Field=value,
// starts the server, calls a web method or a selection source by name for each line read, and prints its result as JSON;
// other lines go to the server console. At the end of input it stops the server.
using ModuleShared;
using srcdsModule;
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;

var module = new ModuleMain(new ConsoleLogger(), new RunningTasksManager());
foreach (var setting in args)
    module.Config.Set(setting);
module.App.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ');
    // A name found both as a static selection source and as a web method runs the source. Each
    // source gets (Config, App).
    var source = new[] { typeof(SRCDSConfig), typeof(SelectionSources) }.Select(t => t.GetMethod(words[0], BindingFlags.Public | BindingFlags.Static)).FirstOrDefault(m => m != null);
    var method = typeof(WebMethods).GetMethods().FirstOrDefault(m => m.Name == words[0] && m.IsDefined(typeof(JSONMethodAttribute)));
    // Web method arguments are the next words, in order. An array parameter takes one
    // comma-separated word, e.g. "a,b,c".
    if (source != null)
        Console.WriteLine(JsonSerializer.Serialize(source.Invoke(null, new object[] { module.Config, module.App })));
    else if (method != null)
        Console.WriteLine(JsonSerializer.Serialize(method.Invoke(module.Methods, method.GetParameters()
            .Select((p, i) => p.ParameterType.IsArray ? words[i + 1].Split(',') : Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray())));
    else
        module.App.WriteLine(line);
}
// Sends quit and waits for the server to exit, so the last output lines are logged before the
// program ends.
module.App.Stop();

class ConsoleLogger : ILogger
{
    public void Info(string message)
    {
        Console.WriteLine(message);
    }
}

class RunningTasksManager : IRunningTasksManager { }
