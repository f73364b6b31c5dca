using System.Net;
using System.Net.Sockets;

/// <summary>
/// Echoes every UDP datagram received on a local loopback port straight back to its sender,
/// so the game's QoS check gets its answer.
/// </summary>
internal static class QosEcho
{
    const int Port = 35520;
    static bool Started;

    public static void Start()
    {
        if (Started) return;
        // Started is set before the bind, so a failed bind is never retried.
        Started = true;
        try
        {
            // Bind the socket up front; if the port can't be taken the launcher carries on without the echo.
            var Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var Msg = await Udp.ReceiveAsync();
                        await Udp.SendAsync(Msg.Buffer, Msg.Buffer.Length, Msg.RemoteEndPoint);
                    }
                    catch { await Task.Delay(200); }
                }
            });
        }
        catch { }
    }
}
