/*
 * Runs two start-up routines on their own: AnalyzerInit against a fresh temporary AppData folder,
 * and the activation code's text form, which must survive a hex round trip and report expiry from
 * its stored UTC time.
 */
using WeltaDor.Registry;
using WeltaDor.Tools;
using Xunit;

namespace WeltaDor.Tests;

/// <summary>The core code the program's start runs: the process interlock and the activation gate.</summary>
[Collection("AppData")]
public class StartupTests
{
    [Fact]
    public void AnalyzerInitRegistersAndClearsAnExitedRepeller()
    {
        string appData = Directory.CreateTempSubdirectory().FullName;
        // A fresh AppData keeps this run's lock and repeller files apart from any real install;
        // the xUnit collection stops other tests that change this variable from running at the
        // same time.
        Environment.SetEnvironmentVariable("AppData", appData);
        string app = appData + "\\PlexArrayHT\\";

        Assert.True(ProcessInterlockControl.AnalyzerInit());
        Assert.True(File.Exists(app + ".ProcessLock\\" + Environment.ProcessId));

        // A repeller file left by a process that has exited is deleted and start-up goes on.
        File.WriteAllText(app + ".RepellingAnalyzers", "");
        Assert.True(ProcessInterlockControl.AnalyzerInit());
        Assert.False(File.Exists(app + ".RepellingAnalyzers"));
    }

    [Fact]
    public void ActivationCodeTextRoundTripsAndReportsExpiry()
    {
        // The expiry lies in the past, so the decoded copy must report itself expired.
        var expired = new ActivationCode { code = new byte[] { 1, 2, 0xAB, 0xFF }, expireTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        var back = ActivationCode.FromString(expired.GetHexCode());

        Assert.Equal(expired.code, back.code);
        Assert.Equal(expired.expireTime, back.expireTime);
        Assert.False(back.notExpired());
        Assert.True(new ActivationCode { code = new byte[1], expireTime = DateTime.UtcNow.AddDays(1) }.notExpired());
        // A default-constructed code has no text form, so GetHexCode throws.
        Assert.Throws<InvalidOperationException>(() => new ActivationCode().GetHexCode());
    }

    [Fact]
    public void ActivationRefusesAMalformedCode()
    {
        // Text that is not a code makes Check return false rather than throw.
        Assert.False(Activation.Check("not a code"));
    }
}
