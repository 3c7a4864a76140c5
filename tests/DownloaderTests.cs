// Starts the built exe with mono, as the installer does, against servers on 127.0.0.1.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

public class DownloaderTests {
  static readonly byte[] Data = RandomNumberGenerator.GetBytes(300000);
  static readonly string Md5 = Convert.ToHexStringLower(MD5.HashData(Data));
  static readonly string Exe = ExePath();
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own random folder; neither it
  /// nor "sub" is created here, so the downloader must create missing parents unless a test makes
  /// them first.
  /// </summary>
  readonly string Out = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub", "f.bin");

  static string ExePath() {
    // AppContext.BaseDirectory has the form tests/bin/<config>/net10.0/, so four Parent steps
    // reach the folder that holds tests, and bin.Parent.Name reuses the same configuration; e.g.
    // root/tests/bin/Release/net10.0 gives root/src/bin/Release/net48/weldato-downloader.exe.
    var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<config>/net10.0/
    return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "src", "bin", bin.Parent.Name, "net48", "weldato-downloader.exe");
  }

  static (int Code, string Out, string Err) Run(int seconds, params string[] args) {
    var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
    psi.ArgumentList.Add(Exe);
    foreach (var a in args) psi.ArgumentList.Add(a);
    using var p = Process.Start(psi);
    // Both pipes are drained asynchronously before waiting, so a full output buffer cannot block
    // the child while the test waits for its exit.
    var stdout = p.StandardOutput.ReadToEndAsync();
    var stderr = p.StandardError.ReadToEndAsync();
    // Kill(true) ends the whole process tree, then the test fails with the timeout in seconds.
    if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); Assert.Fail("no exit within " + seconds + " s"); }
    p.WaitForExit();
    return (p.ExitCode, stdout.Result, stderr.Result);
  }

  // Answers Range requests with 206 or 416 unless ranges is false.
  static void Send(HttpListenerContext c, bool ranges = true) {
    string range = c.Request.Headers["Range"];
    int from = 0;
    if (ranges && range != null) {
      // Only the open-ended form is parsed: "bytes=1000-" gives from = 1000, answered with 206,
      // "bytes 1000-299999/300000" and the last 299000 bytes; from 300000 or more gets 416 with no
      // body.
      from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
      if (from >= Data.Length) { c.Response.StatusCode = 416; return; }
      c.Response.StatusCode = 206;
      c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Data.Length - 1) + "/" + Data.Length);
    }
    // Without a Range header, or when ranges is false, from stays 0 and the status stays the
    // default 200 with the full body.
    c.Response.ContentLength64 = Data.Length - from;
    c.Response.OutputStream.Write(Data, from, Data.Length - from);
  }

  sealed class Server : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly List<string> Ranges = new List<string>(); // Range header of each request
    public readonly string Url;

    public Server(Action<HttpListenerContext> handle) {
      // FreePort releases its port before returning, so the listener binds it here.
      int port = FreePort();
      Url = "http://127.0.0.1:" + port + "/f.bin";
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      Task.Run(async () => {
        while (true) {
          var c = await listener.GetContextAsync();
          // The header is logged before the handler runs, with null when absent, so Ranges.Count
          // counts every request, including ones the handler rejects.
          lock (Ranges) Ranges.Add(c.Request.Headers["Range"]);
          // Handler exceptions, such as a client hanging up mid-body, are swallowed so the loop
          // keeps serving and the response is still closed.
          try { handle(c); } catch { }
          c.Response.Close();
        }
      });
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync fail, which ends the loop task.
    /// </summary>
    public void Dispose() => listener.Close();
  }

  static int FreePort() {
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int port = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return port;
  }

  [Fact]
  public void FewerThanTwoArgumentsPrintUsage() {
    // "--silent" is a flag, so only one positional argument is given; the test expects exit code
    // 64 and usage text on stderr.
    var r = Run(30, "http://127.0.0.1/f.bin", "--silent");
    Assert.Equal(64, r.Code);
    Assert.Contains("usage:", r.Err);
  }

  [Fact]
  public void SilentDownloadIntoNewFolderVerifiesSizeAndMd5() {
    using var s = new Server(c => Send(c));
    var r = Run(60, s.Url, Out, Data.Length.ToString(), Md5, "--silent");
    Assert.Equal(0, r.Code);
    Assert.Contains("DOWNLOAD_MD5 " + Md5, r.Out);
    Assert.Contains("DOWNLOAD_RESULT OK", r.Out);
    Assert.Equal(Data, File.ReadAllBytes(Out));
  }

  [Fact]
  public void ResumesPartialFileAndHandlesCompleteFileAndIgnoredRange() {
    using var s = new Server(c => Send(c));
    Directory.CreateDirectory(Path.GetDirectoryName(Out));
    File.WriteAllBytes(Out, Data[..1000]);
    var r = Run(60, s.Url, Out, "--silent");
    Assert.Equal(0, r.Code);
    // The 1000-byte partial file must lead to exactly one request that asks for the rest.
    Assert.Equal("bytes=1000-", s.Ranges.Single());
    Assert.Equal(Data, File.ReadAllBytes(Out));

    r = Run(60, s.Url, Out, Data.Length.ToString(), "--silent");
    Assert.Equal(0, r.Code);
    // The file already holds all 300000 bytes, so the tool reports the range as done and the file
    // stays unchanged.
    Assert.Contains("DOWNLOAD_RANGE_DONE", r.Out);
    Assert.Equal(Data, File.ReadAllBytes(Out));

    using var noRanges = new Server(c => Send(c, false));
    File.WriteAllBytes(Out, Data[..1000]);
    r = Run(60, noRanges.Url, Out, "--silent");
    Assert.Equal(0, r.Code);
    // The server ignores Range and sends 200 with the whole body; the tool must restart and
    // overwrite, since appending would leave 301000 bytes.
    Assert.Contains("DOWNLOAD_RANGE_UNSUPPORTED restart", r.Out);
    Assert.Equal(Data, File.ReadAllBytes(Out));
  }

  [Fact]
  public void WrongSizeRestartsOnceThenExits2() {
    using var s = new Server(c => Send(c));
    // An expected size one byte too large never matches, so one full restart is allowed: two
    // requests in all, then exit code 2.
    var r = Run(60, s.Url, Out, (Data.Length + 1).ToString(), "--silent");
    Assert.Contains("DOWNLOAD_RESTART_FULL", r.Out);
    Assert.Equal(2, s.Ranges.Count);
    Assert.Equal(2, r.Code);
  }

  [Fact]
  public void WrongMd5RestartsOnceThenExits3() {
    using var s = new Server(c => Send(c));
    // Thirty-two zeros never match the real hash; the tool still prints the computed MD5, restarts
    // once and exits with 3.
    var r = Run(60, s.Url, Out, Data.Length.ToString(), new string('0', 32), "--silent");
    Assert.Contains("DOWNLOAD_MD5 " + Md5, r.Out);
    Assert.Contains("DOWNLOAD_RESTART_FULL", r.Out);
    Assert.Equal(2, s.Ranges.Count);
    Assert.Equal(3, r.Code);
  }

  [Fact]
  public void ClientErrorStopsServerErrorRetriesNoServerGivesUp() {
    using (var notFound = new Server(c => c.Response.StatusCode = 404)) {
      var r = Run(60, notFound.Url, Out, "--silent");
      Assert.Equal(5, r.Code);
      Assert.Single(notFound.Ranges);
    }

    int calls = 0;
    // The handler runs on the server task, so the counter is updated with Interlocked; only the
    // first request gets 500.
    using (var flaky = new Server(c => { if (Interlocked.Increment(ref calls) == 1) c.Response.StatusCode = 500; else Send(c); })) {
      var r = Run(60, flaky.Url, Out, "--silent");
      // The trailing space keeps "DOWNLOAD_RETRY 1" from matching "DOWNLOAD_RETRY 10" and the
      // like.
      Assert.Contains("DOWNLOAD_RETRY 1 ", r.Out);
      Assert.Equal(0, r.Code);
      Assert.Equal(Data, File.ReadAllBytes(Out));
    }

    // A fresh ".2" path keeps the complete file from the flaky run from being treated as partial;
    // the 120 s limit leaves room for nine retries before exit code 4.
    var down = Run(120, "http://127.0.0.1:" + FreePort() + "/f.bin", Out + ".2", "--silent");
    Assert.Contains("DOWNLOAD_RETRY 9 ", down.Out);
    Assert.Equal(4, down.Code);
  }

  [Fact]
  public void ProgressWindowOpensAndClosesItself() {
    using var s = new Server(c => Send(c));
    var r = Run(60, s.Url, Out, Data.Length.ToString());
    Assert.Equal(0, r.Code);
    Assert.Contains("DOWNLOAD_RESULT OK", r.Out);
    Assert.Equal(Data, File.ReadAllBytes(Out));

    // The slow server sends 1000 of the 300000 announced bytes and then stalls for 20 s, keeping
    // the window open mid-download.
    using var slow = new Server(c => { c.Response.ContentLength64 = Data.Length; c.Response.OutputStream.Write(Data, 0, 1000); Thread.Sleep(20000); });
    // The close is sent only after the server has seen a request, giving up after 30 s.
    var closer = Task.Run(() => { if (SpinWait.SpinUntil(() => slow.Ranges.Count > 0, 30000)) CloseWindow(); });
    r = Run(60, slow.Url, Out + ".2", Data.Length.ToString());
    closer.Wait();
    Assert.Equal(5, r.Code);
    Assert.Contains("DOWNLOAD_RESULT FAIL code=5", r.Out);
  }

  [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
  [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
  /// <summary>
  /// Window and Atom are passed as long, which matches unsigned long on 64-bit X11.
  /// </summary>
  [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] ev);
  [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

  // Sends the form the WM_DELETE_WINDOW request that its title bar's close button makes.
  static void CloseWindow() {
    var psi = new ProcessStartInfo("xdotool", "search --maxdepth 1 --name BoLa") { RedirectStandardOutput = true };
    using var search = Process.Start(psi);
    // xdotool prints matching top-level window ids in decimal, one per line; the first is used.
    long window = long.Parse(search.StandardOutput.ReadLine());
    IntPtr d = XOpenDisplay(null);
    // The array is the full size of an XEvent union, which XSendEvent reads whole.
    var ev = new long[24]; // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
    new long[] { 33, 0, 1, (long)d, window, XInternAtom(d, "WM_PROTOCOLS", false), 32, XInternAtom(d, "WM_DELETE_WINDOW", false) }.CopyTo(ev, 0);
    // With propagate false and mask 0 the event goes to the client that created the window.
    XSendEvent(d, window, false, 0, ev);
    // XCloseDisplay flushes the output buffer, which is what actually sends the event.
    XCloseDisplay(d);
  }

  [Fact]
  public void InsecureAcceptsSelfSignedCertificate() {
    using var key = RSA.Create(2048);
    var cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
      .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    Task.Run(async () => {
      // Only one connection is accepted, so any retry by the tool would find no server.
      using var tcp = await l.AcceptTcpClientAsync();
      using var ssl = new SslStream(tcp.GetStream());
      await ssl.AuthenticateAsServerAsync(cert);
      var reader = new StreamReader(ssl);
      // Request header lines are read until the blank line ending them; the body is then written
      // with Connection: close.
      while (!string.IsNullOrEmpty(reader.ReadLine())) { }
      ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + Data.Length + "\r\nConnection: close\r\n\r\n"));
      ssl.Write(Data);
    });
    try {
      var r = Run(60, "https://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/f.bin", Out, "--silent", "--insecure");
      Assert.Equal(0, r.Code);
      Assert.Equal(Data, File.ReadAllBytes(Out));
    } finally {
      // Stopping in finally frees the port even when an assertion fails.
      l.Stop();
    }
  }
}
