using System.Text;
using Lanrafen.Trek.Cli;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanrafen.Trek.Tests;

/// <summary>Runs trek's own entry point in-process, as a user would run the program, and captures what it prints.</summary>
public static class Trek
{
    public static (int Code, string Out) Run(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var result = typeof(Commands).Assembly.EntryPoint!.Invoke(null, [args]);
            var code = result is Task<int> task ? task.GetAwaiter().GetResult() : (int)result!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>Runs trek and fails the test with its output when the exit code is not the one expected.</summary>
    public static string Ok(params string[] args) => Expect(0, args);

    public static string Expect(int code, params string[] args)
    {
        var (actual, text) = Run(args);
        Assert.True(actual == code, $"trek {string.Join(' ', args)} exited {actual}, expected {code}:\n{text}");
        return text;
    }

    /// <summary>A fresh empty folder under the system temp folder.</summary>
    public static string NewDir(string prefix = "trek")
    {
        var dir = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
