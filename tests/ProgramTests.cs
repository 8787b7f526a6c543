/*
 * Integration tests run a console blob-storage program under mono. Each test pipes menu choices
 * into its standard input and checks its output. A shared fixture starts a local azurite blob
 * service and an Xvfb display, so xdotool can fill in the program's Open dialog. Services is
 * created once for the test class and disposed after it. Every Run starts a fresh program process,
 * and Upload builds on Run. Tests share one container and HOME, so uploaded files get GUID names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Starts the azurite blob service on 127.0.0.1:10000 and Xvfb on :99 for the tests, and ends them after.
public sealed class Services : IDisposable
{
    /// <summary>
    /// Goes four directories up from the test binaries to the repository root, where npx runs and
    /// the built program is found.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Serves as both the program's HOME and azurite's storage location, and is removed in Dispose.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("home").FullName;
    readonly Process azurite, xvfb;

    public Services()
    {
        azurite = Process.Start(new ProcessStartInfo("npx", $"azurite-blob --silent --location {Home}/.azurite") { WorkingDirectory = Root })!;
        xvfb = Process.Start("Xvfb", ":99 -ardelay 10000");
        Environment.SetEnvironmentVariable("DISPLAY", ":99");
        // Polls every 100 ms, at most 300 times (about 30 seconds), until port 10000 accepts
        // connections and the X99 socket exists. If time runs out, the constructor returns anyway.
        for (var i = 0; i < 300 && !(Listening() && File.Exists("/tmp/.X11-unix/X99")); i++) Thread.Sleep(100);
    }

    static bool Listening()
    {
        // A refused connection throws SocketException, which here means not listening yet.
        try { new TcpClient("127.0.0.1", 10000).Dispose(); return true; } catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, because npx starts azurite as a child process.
        azurite.Kill(true);
        xvfb.Kill();
        Directory.Delete(Home, true);
    }
}

public class ProgramTests : IClassFixture<Services>
{
    const string Container = "http://127.0.0.1:10000/devstoreaccount1/containertest";

    // Runs the program with the given input; a file, when given, is typed into the Open dialog once it
    // shows, and the key then closes the dialog.
    static (int Code, string Output) Run(string input, string file = null, string key = "Return")
    {
        var start = new ProcessStartInfo("mono", Services.Root + "/src/bin/Debug/net48/Program.exe")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["HOME"] = Services.Home;
        using var program = Process.Start(start)!;
        // Reading starts before any input is written, so a full output pipe cannot stall the
        // program.
        var output = program.StandardOutput.ReadToEndAsync();
        program.StandardInput.Write(input);
        // Closing input gives the program end of stream after the scripted choices.
        program.StandardInput.Close();
        if (file != null)
            Process.Start("bash", ["-c", $"timeout 30 xdotool search --sync --name '^Open$' && sleep 1 && xdotool type --delay 50 {file} && xdotool key {key}"])!.WaitForExit();
        Assert.True(program.WaitForExit(60000));
        return (program.ExitCode, output.Result);
    }

    // Makes a new file in the program's HOME and uploads it through the dialog; returns its name.
    static string Upload(string content = "hello")
    {
        var name = $"{Guid.NewGuid():N}.txt";
        File.WriteAllText(Path.Combine(Services.Home, name), content);
        // Choice 0 creates the container first, so the upload has a target; 2 opens the dialog and
        // 9 exits.
        Assert.Contains("File Uploaded", Run("0\n\n2\n\n9\n", Path.Combine(Services.Home, name)).Output);
        return name;
    }

    [Fact]
    public void MenuEndsOnNineAndRefusesOtherChoices()
    {
        var (code, output) = Run("9\n");
        // Choosing 9 ends the program with exit code 255.
        Assert.Equal(255, code);
        Assert.Contains("0. Create Container\n1. List Blobs\n2. Insert Blob\n3. Delete Blob\n9. Exit", output);
        Assert.Contains("Wrong selection!", Run("7\nx").Output);
        Assert.Contains("You must type numeric value only!", Run("seven\nx").Output);
    }

    [Fact]
    public async Task CreateContainerPrintsItsUriAndLetsBlobsBeReadButNotListed()
    {
        Assert.Contains(Container, Run("0\n\n9\n").Output);
        var name = Upload("anonymous");
        using var http = new HttpClient();
        Assert.Equal("anonymous", await http.GetStringAsync($"{Container}/{name}"));
        var listing = await http.GetAsync($"{Container}?restype=container&comp=list");
        // Blob reads succeed anonymously but listing returns 403.
        Assert.Equal(HttpStatusCode.Forbidden, listing.StatusCode);
    }

    [Fact]
    public void InsertBlobUploadsTheChosenFileAndCancelUploadsNothing()
    {
        var name = Upload();
        var cancelled = $"{Guid.NewGuid():N}.txt";
        File.WriteAllText(Path.Combine(Services.Home, cancelled), "no");
        // Escape cancels the dialog; choice 1 then lists the container.
        var (_, output) = Run("2\n1\n\n9\n", Path.Combine(Services.Home, cancelled), "Escape");
        Assert.DoesNotContain("File Uploaded", output);
        Assert.Contains($"block:{Container}/{name}", output);
        Assert.DoesNotContain(cancelled, output);
    }

    [Fact]
    public void ListBlobsShowsAnUploadedFileAsBlockBlob()
    {
        var name = Upload();
        Assert.Contains($"block:{Container}/{name}\n", Run("1\n\n9\n").Output);
    }

    [Fact]
    public void DeleteBlobRemovesAnExistingNameAndReportsAMissingOne()
    {
        var name = Upload();
        // The upper-cased name is not found, so names match case-sensitively; the real name is
        // then deleted, and the final listing no longer shows it.
        var output = Run($"3\n{name.ToUpperInvariant()}\n\n3\n{name}\n\n1\n\n9\n").Output;
        Assert.Contains("File not found", output);
        Assert.Contains("File Deleted", output);
        Assert.DoesNotContain(name, output);
    }
}
