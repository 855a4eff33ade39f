using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Each test runs the built smss program in a working directory of its own, against the stubs/ gateway.
public class SmsSenderTests : IDisposable
{
    const string Header = "Date | Mobile Number | Result | Message | Info";
    readonly string dir = Directory.CreateTempSubdirectory("smss").FullName;
    readonly string month = DateTime.Now.ToString("yyyy_MM");
    string gatewayUrl = "http://127.0.0.1:1";
    Process gateway;

    public SmsSenderTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "C:/obrino/sms"));
        Directory.CreateDirectory(Path.Combine(dir, "C:/smss/Config"));
        File.WriteAllText(Path.Combine(dir, "C:/smss/Config/sourceMSISDN.ini"), "+12025550123\n");
    }

    public void Dispose()
    {
        gateway?.Kill();
        Directory.Delete(dir, true);
    }

    void Inbox(params string[] lines) => File.WriteAllLines(Path.Combine(dir, "C:/obrino/sms/BATCH.SMS"), lines);

    string[] Files(string folder) => Directory.GetFiles(Path.Combine(dir, "C:/smss", folder));

    string[] Report() => File.ReadAllLines(Path.Combine(dir, $"C:/smss/Reports/{month}.csv"));

    Process Start(string dll, string arguments)
    {
        var info = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {arguments}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["INFOBIP_URL"] = gatewayUrl;
        return Process.Start(info);
    }

    void StartGateway(int credits)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        gateway = Start("Gateway.dll", $"{port} user secret {credits}");
        gateway.StandardOutput.ReadLine();
        gatewayUrl = $"http://127.0.0.1:{port}";
    }

    string[] Delivered()
    {
        gateway.Kill();
        return gateway.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    string Run(string arguments = "")
    {
        var smss = Start("smss.dll", arguments);
        smss.StandardInput.Close();
        string output = smss.StandardOutput.ReadToEnd();
        smss.WaitForExit();
        return output;
    }

    [Fact]
    public void QueuesEachInboxLineAndArchivesTheOriginal()
    {
        Inbox("+38640123456\tone", "+38640123457\ttwo");
        Assert.Contains("Please set arguments 'smss.exe username password'", Run());
        var queued = Files("Retry").Select(File.ReadAllLines).OrderBy(lines => lines[0]);
        Assert.Equal(new[] { new[] { "+38640123456\tone" }, new[] { "+38640123457\ttwo" } }, queued);
        Assert.Single(Files("Original"));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "C:/obrino/sms")));
    }

    [Fact]
    public void SendsTheQueueSortsEachFileAndReportsIt()
    {
        StartGateway(100);
        Inbox("+38640123456\ta&b?c<d>e;f", "123\tbad number", "38640123457\t");
        Run("user secret");
        Assert.Single(Files("Success/" + month));
        Assert.Equal(2, Files("Fail").Length);
        Assert.Empty(Files("Retry"));
        var report = Report();
        Assert.Equal(Header, report[0]);
        Assert.Equal(4, report.Length);
        Assert.Contains(report, line => line.EndsWith(" | +38640123456 | ok | a b c d e f | Sent"));
        Assert.Contains(report, line => line.EndsWith(" | 123 | fail | bad number | Invalid mobile number"));
        Assert.Contains(report, line => line.EndsWith(" | 38640123457 | fail |  | XML Error"));

        // a later run of the month appends to the report
        Thread.Sleep(1100);
        Inbox("+38640123458\tagain");
        Run("user secret");
        var appended = Report();
        Assert.Equal(report, appended.Take(4));
        Assert.Equal(5, appended.Length);
        Assert.Equal(new[] { "SMS from +12025550123 to 38640123456: a b c d e f", "SMS from +12025550123 to 38640123458: again" }, Delivered());
    }

    [Fact]
    public void WarnsOfLowCreditsAndStopsWhenTheyAreFinished()
    {
        StartGateway(1);
        Inbox("+38640123456\tone", "+38640123457\ttwo", "+38640123458\tthree");
        string output = Run("user secret");
        Assert.Contains("Warning: You will only have -2 SMS credits left", output);
        Assert.Contains("Your SMS credits are finished", output);
        Assert.Single(Files("Success/" + month));
        Assert.Equal(2, Files("Retry").Length);
    }

    [Fact]
    public void WrongPasswordSendsNothing()
    {
        StartGateway(100);
        Inbox("+38640123456\tone");
        Assert.Contains("Could not verify username and password", Run("user wrong"));
        Assert.Single(Files("Retry"));
        Assert.Empty(Delivered());
    }

    [Fact]
    public void StartUpChecksStopTheProgram()
    {
        gatewayUrl = "http://gateway.invalid";
        Assert.Contains("Internet Connection Problem", Run("user secret"));
        gatewayUrl = "http://127.0.0.1:1";
        Assert.Contains("There is nothing to send", Run("user secret"));
        File.WriteAllText(Path.Combine(dir, "C:/smss/Config/sourceMSISDN.ini"), "12025550123\n");
        Assert.Contains("Invalid source number, please check", Run("user secret"));
        File.Delete(Path.Combine(dir, "C:/smss/Config/sourceMSISDN.ini"));
        Assert.Contains("Please setup config file", Run("user secret"));
    }
}
