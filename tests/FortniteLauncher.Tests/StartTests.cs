using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FortniteLauncher.Tests;

// The start loads the settings (making the device id) and starts the QoS echo.
[Collection("Launcher")]
public class StartTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBackWithTheSameDeviceId()
    {
        UserSettings.LoadSettings();
        string DeviceId = GlobalSettings.Options.DeviceId;
        GlobalSettings.Options.PendingInstallDir = "/games";
        GlobalSettings.Options.PendingInstallSize = 123456789012;
        UserSettings.SaveSettings();

        GlobalSettings.Options = null;
        UserSettings.LoadSettings();

        Assert.False(string.IsNullOrWhiteSpace(DeviceId));
        Assert.Equal(DeviceId, GlobalSettings.Options.DeviceId);
        Assert.Equal("/games", GlobalSettings.Options.PendingInstallDir);
        Assert.Equal(123456789012, GlobalSettings.Options.PendingInstallSize);
    }

    [Theory]
    [InlineData("not settings at all")]
    [InlineData("{ \"Username\": ")]
    [InlineData("{ broken }")]
    public void ABadSettingsFileFallsBackToDefaultsWithANewDeviceId(string Content)
    {
        File.WriteAllText(LauncherFixture.SettingsFile, Content);

        UserSettings.LoadSettings();

        Assert.Equal("", GlobalSettings.Options.Email);
        Assert.Equal("", GlobalSettings.Options.FortnitePath);
        Assert.False(GlobalSettings.Options.IsSoundEnabled);
        Assert.False(string.IsNullOrWhiteSpace(GlobalSettings.Options.DeviceId));
        // The defaults aren't saved over the file that couldn't be read.
        Assert.Equal(Content, File.ReadAllText(LauncherFixture.SettingsFile));
    }

    [Fact]
    public async Task TheQosEchoAnswersADatagramOnLoopback()
    {
        QosEcho.Start();
        using UdpClient Client = new(new IPEndPoint(IPAddress.Loopback, 0));
        byte[] Ping = { 1, 2, 3, 4 };

        await Client.SendAsync(Ping, Ping.Length, new IPEndPoint(IPAddress.Loopback, 35520));
        UdpReceiveResult Echo = await Client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(Ping, Echo.Buffer);
    }
}
