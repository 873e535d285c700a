/*
 * Checks, by reflection, that Spectre.MyClassCS.PrintIp writes the loopback address to the console
 * when folders from a stubs directory come first on PATH.
 */
using Xunit;

namespace Spectre.Tests;

public class PrintIpTests
{
    [Fact]
    public void PrintIpPrintsTheAddressesOfThisMachine()
    {
        string stubs = AppContext.BaseDirectory;
        // Walks up from the test output directory until a parent holds a stubs folder.
        while (!Directory.Exists(Path.Combine(stubs, "stubs")))
        {
            stubs = Path.GetDirectoryName(stubs)!;
        }
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var output = new StringWriter();
        Console.SetOut(output);
        typeof(SecurityFolder).Assembly.GetType("Spectre.MyClassCS")!.GetMethod("PrintIp")!.Invoke(null, null);
        Assert.Contains("127.0.0.1", output.ToString());
    }
}
