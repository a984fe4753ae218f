using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class ActivationTests
{
    const string Code = "PFL-ONLINE-0123ABCD-4567EF01-89ABCDEF-00000000";

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    [Fact]
    public async Task StandInRefusesAWellFormedCode()
    {
        int port = FreePort();
        TrialLicense.Endpoint = "http://127.0.0.1:" + port + "/activate";
        using (var server = Process.Start(new ProcessStartInfo("python3", "activation.py " + port) { UseShellExecute = false }))
            try
            {
                // Polls up to 50 times, 100 ms apart (about five seconds), until the python server
                // accepts a connection. If it never does, the loop ends quietly and the assertion
                // below fails instead.
                for (int i = 0; i < 50; i++) try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { await Task.Delay(100); }
                Assert.StartsWith("This code is invalid", await TrialLicense.Activate(Code, TrialLicense.NewAttempt()));
            }
            finally { server.Kill(); }
    }

    [Fact]
    public async Task OtherAnswersEachGetTheirMessage()
    {
        var listener = new HttpListener();
        int port = FreePort();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        TrialLicense.Endpoint = "http://127.0.0.1:" + port + "/activate";
        // Activate is started before the listener waits for a request. Awaiting it first would
        // hang, because nothing would answer. Each call serves exactly one request with the given
        // status and body, then returns Activate's message.
        async Task<string> Reply(int status, string body)
        {
            var answer = TrialLicense.Activate(Code, "a");
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return await answer;
        }
        // A malformed code is refused before any request: the next reply goes to the next call.
        Assert.StartsWith("Enter an online trial code", await TrialLicense.Activate(Code.ToLowerInvariant(), "a"));
        Assert.StartsWith("Activation is temporarily unavailable", await Reply(500, ""));
        Assert.StartsWith("Unexpected activation response", await Reply(200, new string(' ', 4097)));
        // The reply names attempt "b" while the call sent "a".
        Assert.StartsWith("Activation was not confirmed", await Reply(200, "{\"activated\":true,\"attemptId\":\"b\",\"session\":\"current-launch-only\"}"));
        listener.Stop();
    }
}
