/*
 * Downloads one URL to a file, resuming from whatever is already on disk through an HTTP Range
 * request, retrying network failures and optionally checking the final size and MD5. Progress is
 * reported as prefixed lines on standard output and, unless --silent is given, in a small WinForms
 * window. Main parses the arguments, sets ServicePointManager options and runs RunWorker on a
 * background thread. In window mode that thread starts when the form is first shown, and the
 * message loop ends when FinishUi posts Close. The worker shares its results and progress counters
 * through static fields, and g_code becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
  const int EXIT_OK = 0;
  const int EXIT_SIZE = 2;
  const int EXIT_MD5 = 3;
  const int EXIT_NET = 4;
  const int EXIT_OTHER = 5;
  const int EXIT_ARGS = 64;

  static string g_url = "";
  static string g_out = "";
  /// <summary>
  /// A value of -1 means no expected size. Only values above zero are checked, both after the
  /// download and by the oversized-file check in DownloadOnce.
  /// </summary>
  static long   g_expSize = -1;
  /// <summary>
  /// Stays empty unless the fourth positional argument is exactly 32 characters after trimming. It
  /// is lowercased so it can be compared directly with the x2 output of ComputeMd5.
  /// </summary>
  static string g_expMd5 = "";
  static bool   g_silent = false;
  static bool   g_insecure = false;

  /// <summary>
  /// Written by the worker thread and read by Main, either after Join or after the message loop has
  /// ended.
  /// </summary>
  static int    g_code = EXIT_OK;
  static string g_fail = "";
  /// <summary>
  /// Set only after the result line is printed. If the window closes before then, Main reports the
  /// run as failed.
  /// </summary>
  static bool   g_finished = false;

  static Form        g_form = null;
  static ProgressBar g_bar = null;
  static Label       g_stat = null;
  static Label       g_title = null;

  /// <summary>
  /// Full expected file length for the current request, or -1 when the server gives none. g_done
  /// includes any resumed prefix.
  /// </summary>
  static long     g_total = -1;
  static long     g_done = 0;
  static long     g_lastBytes = 0;
  static DateTime g_lastTick = DateTime.MinValue;
  static double   g_speed = 0;
  /// <summary>
  /// Last 5% bucket that was logged, so a progress line is printed only when the percentage enters
  /// a new bucket.
  /// </summary>
  static int      g_pctBucket = -1;

  [STAThread]
  static int Main(string[] args) {
    // Flags may appear in any position. Every other argument is positional, in the order url,
    // outFile, size, md5.
    List<string> pos = new List<string>();
    for (int i = 0; i < args.Length; i++) {
      string a = args[i];
      if (a == "--silent")          g_silent = true;
      else if (a == "--insecure") g_insecure = true;
      else pos.Add(a);
    }

    if (pos.Count < 2) {
      Console.Error.WriteLine("usage: weldato-downloader.exe <url> <outFile> [expectedSize] [expectedMd5] [--silent] [--insecure]");
      return EXIT_ARGS;
    }

    g_url = pos[0];
    g_out = pos[1];
    long sz;
    // A size that fails to parse is ignored, which leaves the size check disabled.
    if (pos.Count >= 3 && long.TryParse(pos[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sz))
      g_expSize = sz;
    if (pos.Count >= 4) {
      string md5 = pos[3].Trim().ToLowerInvariant();
      if (md5.Length == 32) g_expMd5 = md5;
    }

    // Setting the protocol can throw on runtimes without TLS 1.2. The exception is swallowed and
    // the default protocols remain in use.
    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
    ServicePointManager.DefaultConnectionLimit = 8;
    // With --insecure, every server certificate is accepted for the whole process.
    if (g_insecure)
      ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };

    Console.WriteLine("DOWNLOAD_START " + g_url);
    Console.WriteLine("DOWNLOAD_OUT " + g_out);
    Console.WriteLine("DOWNLOAD_EXPECT size=" + g_expSize + " md5=" + (g_expMd5.Length > 0 ? g_expMd5 : "(none)"));

    // The thread is a background thread, so Main can return and the process can exit while a
    // download is still running after the window has been closed.
    Thread worker = new Thread(RunWorker);
    worker.IsBackground = true;
    worker.Name = "weldato-dl";

    if (g_silent) {
      worker.Start();
      worker.Join();
      return g_code;
    }

    BuildUi();
    // Starting the worker on Shown means the form handle already exists, so the first status
    // updates pass the IsHandleCreated check in UiPost.
    g_form.Shown += delegate { worker.Start(); };
    Application.Run(g_form);
    // Reached when the user closes the window before the worker finishes. Code 5 is returned even
    // if the worker is still running.
    if (!g_finished) {
      g_code = EXIT_OTHER;
      Console.WriteLine("DOWNLOAD_RESULT FAIL code=" + g_code + " 下载窗口已关闭，下载未完成");
    }
    return g_code;
  }

  static void RunWorker() {
    try {
      // GetDirectoryName returns an empty string for a bare file name, in which case no directory
      // is created.
      string d = Path.GetDirectoryName(g_out);
      if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);

      // At most two passes are made. If the first pass ends with a size or MD5 mismatch, the file
      // is deleted and fetched again from byte zero. A second mismatch sets EXIT_SIZE or EXIT_MD5.
      for (int attempt = 0; attempt < 2; attempt++) {
        if (attempt > 0) {
          Console.WriteLine("DOWNLOAD_RESTART_FULL");
          try { if (File.Exists(g_out)) File.Delete(g_out); } catch { }
        }

        DownloadWithRetry();
        // A network or HTTP failure from DownloadWithRetry ends the loop without a full restart.
        if (g_code != EXIT_OK)
          break;

        if (g_expSize > 0) {
          long actual = 0;
          if (File.Exists(g_out))
            actual = new FileInfo(g_out).Length;
          if (actual != g_expSize) {
            g_fail = "文件大小不符：期望 " + g_expSize.ToString(CultureInfo.InvariantCulture) + " 字节，实际 "
                     + actual.ToString(CultureInfo.InvariantCulture) + " 字节";
            if (attempt == 0)
              continue;
            g_code = EXIT_SIZE;
            break;
          }
        }

        if (g_expMd5.Length == 32) {
          string actual = ComputeMd5();
          if (actual != g_expMd5) {
            g_fail = "MD5 校验不符：期望 " + g_expMd5 + "，实际 " + actual;
            if (attempt == 0)
              continue;
            g_code = EXIT_MD5;
            break;
          }
        }

        // Both checks passed or were disabled.
        break;
      }
    } catch (Exception e) {
      g_fail = e.Message;
      g_code = EXIT_OTHER;
    }

    if (g_code == EXIT_OK)
      Console.WriteLine("DOWNLOAD_RESULT OK");
    else
      Console.WriteLine("DOWNLOAD_RESULT FAIL code=" + g_code + " " + g_fail);
    g_finished = true;

    // Closing the form ends Application.Run in Main. In silent mode FinishUi does nothing, and
    // Join returns instead.
    FinishUi();
  }

  /// <summary>
  /// Calls DownloadOnce up to 10 times. Each call resumes from the bytes already on disk, so
  /// progress survives between retries.
  /// </summary>
  static void DownloadWithRetry() {
    int attempt = 0;
    int maxAttempts = 10;
    while (true) {
      attempt++;
      try {
        DownloadOnce();
        g_code = EXIT_OK;
        break;
      } catch (WebException we) {
        HttpWebResponse resp = we.Response as HttpWebResponse;
        if (resp != null) {
          int code = (int)resp.StatusCode;
          resp.Close();
          // 416 is taken to mean the file is already complete, because the request asked for bytes
          // starting at the current file length. It must be checked before the general 4xx branch.
          if (code == 416) {
            Console.WriteLine("DOWNLOAD_RANGE_DONE");
            g_code = EXIT_OK;
            break;
          }
          // Other client errors are not retried. Server errors, and failures that carry no HTTP
          // response, fall through to the retry path.
          if (code >= 400 && code < 500) {
            g_fail = "服务器返回 HTTP " + code + "（地址不可用，已停止重试）";
            g_code = EXIT_OTHER;
            break;
          }
        }
        if (attempt >= maxAttempts) {
          g_fail = "网络错误（已重试 " + attempt + " 次）：" + we.Message;
          g_code = EXIT_NET;
          break;
        }
        Console.WriteLine("DOWNLOAD_RETRY " + attempt + " " + we.Message);
        // The wait grows linearly: attempt 1 waits 1 s and attempt 9 waits 9 s. Attempt 10 fails
        // before sleeping, so the 30 s cap is never reached.
        Thread.Sleep(Math.Min(30000, 1000 * attempt));
      } catch (Exception e) {
        if (attempt >= maxAttempts) {
          g_fail = "下载失败（已重试 " + attempt + " 次）：" + e.Message;
          g_code = EXIT_NET;
          break;
        }
        Console.WriteLine("DOWNLOAD_RETRY " + attempt + " " + e.Message);
        Thread.Sleep(Math.Min(30000, 1000 * attempt));
      }
    }
  }

  /// <summary>
  /// If the server answers 206, the existing file is opened and writing continues at the resumed
  /// offset. Any other success status rewrites the file from zero.
  /// </summary>
  static void DownloadOnce() {
    long start = 0;
    if (File.Exists(g_out))
      start = new FileInfo(g_out).Length;

    // A file larger than the expected size cannot be resumed, so it is discarded and downloaded
    // whole.
    if (g_expSize > 0 && start > g_expSize) {
      File.Delete(g_out);
      start = 0;
    }

    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(g_url);
    req.Method = "GET";
    req.UserAgent = "WeldaToSetup/1.0 (Windows)";
    req.Timeout = 60000;
    req.ReadWriteTimeout = 180000;
    req.AllowAutoRedirect = true;
    req.KeepAlive = false;
    if (start > 0)
      req.AddRange(start);

    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
      // A status other than 206 means the server ignored the Range header and is sending the whole
      // body.
      bool partial = resp.StatusCode == HttpStatusCode.PartialContent;

      if (!partial && start > 0) {
        Console.WriteLine("DOWNLOAD_RANGE_UNSUPPORTED restart");
        start = 0;
      }

      long len = -1;
      try {
        len = resp.ContentLength;
      } catch {
      }
      // For a 206 response, ContentLength covers only the remainder. For example, 1,000 bytes on
      // disk plus a 4,000-byte remainder gives a total of 5,000.
      if (len > 0 && partial)
        len += start;
      g_total = len;
      if (g_total > 0)
        Console.WriteLine("DOWNLOAD_TOTAL " + g_total);
      else
        Console.WriteLine("DOWNLOAD_TOTAL unknown");

      // Setting the speed baseline to the resumed offset keeps bytes that were already present
      // from counting toward the speed.
      g_done = start;
      g_lastBytes = start;
      g_lastTick = DateTime.Now;
      g_speed = 0;

      UIStat();

      FileStream fs;
      if (partial) {
        // Opening in Open mode and then seeking places writes exactly at the resumed offset.
        // FileShare.None blocks other writers during the transfer.
        fs = new FileStream(g_out, FileMode.Open, FileAccess.Write, FileShare.None);
        fs.Seek(start, SeekOrigin.Begin);
      } else {
        fs = new FileStream(g_out, FileMode.Create, FileAccess.Write, FileShare.None);
      }

      byte[] buf = new byte[262144];
      using (fs) {
        using (Stream rs = resp.GetResponseStream()) {
          int n;
          while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
            fs.Write(buf, 0, n);
            g_done += n;
            Tick();
          }
        }
        fs.Flush();
      }
    }

    Console.WriteLine("DOWNLOAD_PHASE_DONE " + g_done);
  }

  /// <summary>
  /// Updates happen at most every half second. Speed is the bytes received since the last update
  /// divided by the elapsed time; for example, 5 MB over 0.5 s gives 10 MB/s.
  /// </summary>
  static void Tick() {
    DateTime now = DateTime.Now;
    double dt = (now - g_lastTick).TotalSeconds;
    if (dt >= 0.5) {
      g_speed = (g_done - g_lastBytes) / dt;
      g_lastBytes = g_done;
      g_lastTick = now;
      UIStat();
      LogProgress();
    }
  }

  static void LogProgress() {
    if (g_total <= 0)
      return;
    // For example, 37% falls in bucket 7, so nothing more is printed until 40%.
    int pct = (int)(100.0 * g_done / g_total);
    int bucket = pct / 5;
    if (bucket != g_pctBucket) {
      g_pctBucket = bucket;
      Console.WriteLine("DOWNLOAD_PROGRESS " + pct + "% " + g_done + "/" + g_total + " " + Fmt((long)g_speed) + "/s");
    }
  }

  /// <summary>
  /// Hashes the file as it is stored on disk and returns 32 lowercase hex characters. The bar
  /// switches to marquee mode because hashing reports no progress.
  /// </summary>
  static string ComputeMd5() {
    SetStat("下载完成，正在校验文件完整性…");
    UIBarMarquee();
    Console.WriteLine("DOWNLOAD_VERIFY_BEGIN");

    StringBuilder sb = null;
    using (FileStream fs = new FileStream(g_out, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
    using (MD5 md5 = MD5.Create()) {
      byte[] hash = md5.ComputeHash(fs);
      sb = new StringBuilder(32);
      for (int i = 0; i < hash.Length; i++)
        sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
    }

    string hex = sb.ToString();
    Console.WriteLine("DOWNLOAD_MD5 " + hex);
    return hex;
  }

  static void BuildUi() {
    g_form = new Form();
    g_form.Text = "播啦BoLa 安装程序 · 下载数据包";
    g_form.FormBorderStyle = FormBorderStyle.FixedSingle;
    g_form.MaximizeBox = false;
    g_form.MinimizeBox = true;
    g_form.StartPosition = FormStartPosition.CenterScreen;
    g_form.ClientSize = new System.Drawing.Size(576, 214);
    g_form.BackColor = System.Drawing.Color.White;

    System.Drawing.Font baseFont;
    try {
      baseFont = new System.Drawing.Font("Microsoft YaHei UI", 9f);
    } catch {
      baseFont = System.Drawing.SystemFonts.MessageBoxFont;
    }
    g_form.Font = baseFont;

    g_title = new Label();
    g_title.Text = "正在下载安装数据包…";
    g_title.AutoSize = false;
    try { g_title.Font = new System.Drawing.Font(baseFont.FontFamily, 12f, System.Drawing.FontStyle.Bold); } catch { }
    g_title.SetBounds(20, 16, 536, 26);
    g_form.Controls.Add(g_title);

    Label sub = new Label();
    sub.Text = "文件：播啦BoLa完整版数据包（约 3.6 GB）";
    sub.AutoSize = false;
    sub.ForeColor = System.Drawing.Color.FromArgb(96, 96, 96);
    sub.SetBounds(20, 48, 536, 20);
    g_form.Controls.Add(sub);

    g_bar = new ProgressBar();
    g_bar.SetBounds(20, 76, 536, 22);
    g_bar.Minimum = 0;
    // A range of 0 to 1000 gives tenth-of-a-percent steps, and UIStat scales to it.
    g_bar.Maximum = 1000;
    g_form.Controls.Add(g_bar);

    g_stat = new Label();
    g_stat.AutoSize = false;
    g_stat.SetBounds(20, 106, 536, 20);
    g_form.Controls.Add(g_stat);

    Label tip = new Label();
    tip.AutoSize = false;
    tip.ForeColor = System.Drawing.Color.FromArgb(120, 120, 120);
    tip.SetBounds(20, 138, 536, 58);
    tip.Text = "支持断点续传：如下载中断，重新运行安装程序会从断点继续。\r\n下载期间请保持网络连接，不要关闭本窗口。";
    g_form.Controls.Add(tip);
  }

  /// <summary>
  /// Runs on the worker thread. The text is built there and the control changes are posted to the
  /// UI thread.
  /// </summary>
  static void UIStat() {
    string text;
    if (g_total > 0) {
      string eta = "--";
      // The remaining time is shown only above 1 KB/s, which also avoids dividing by a zero speed.
      if (g_speed > 1024)
        eta = FmtEta((g_total - g_done) / g_speed);
      text = "已下载 " + Fmt(g_done) + " / " + Fmt(g_total) + "（" + (100.0 * g_done / g_total).ToString("0.0", CultureInfo.InvariantCulture)
             + "%）    " + Fmt((long)g_speed) + "/s    剩余约 " + eta;
    } else {
      text = "已下载 " + Fmt(g_done) + "（服务器未提供总大小）    " + Fmt((long)g_speed) + "/s";
    }
    SetStat(text);

    if (g_bar == null)
      return;

    if (g_total > 0) {
      // For example, 1.5 GB done of 3 GB gives 500. The value is clamped to the bar's range before
      // it is posted.
      int val = (int)Math.Round(1000.0 * g_done / g_total);
      if (val < 0) val = 0;
      if (val > 1000) val = 1000;
      UiPost(delegate {
        try {
          g_bar.Style = ProgressBarStyle.Continuous;
          g_bar.Value = val;
        } catch { }
      });
    } else {
      UIBarMarquee();
    }
  }

  static void UIBarMarquee() {
    if (g_bar == null)
      return;
    UiPost(delegate {
      try {
        g_bar.Style = ProgressBarStyle.Marquee;
      } catch { }
    });
  }

  /// <summary>
  /// Silent mode has no window, so the update is dropped. Otherwise the change is posted, because
  /// controls may be touched only from the thread that created them.
  /// </summary>
  static void SetStat(string s) {
    if (g_silent)
      return;
    UiPost(delegate {
      try {
        if (g_stat != null)
          g_stat.Text = s;
      } catch { }
    });
  }

  static void FinishUi() {
    if (g_silent || g_form == null)
      return;
    UiPost(delegate {
      try {
        g_form.Close();
      } catch { }
    });
  }

  /// <summary>
  /// Drops the update when there is no form or no handle yet. BeginInvoke does not wait, so the
  /// worker never blocks on the UI, and any exception is swallowed.
  /// </summary>
  static void UiPost(MethodInvoker mi) {
    Form f = g_form;
    if (f == null)
      return;
    try {
      if (!f.IsHandleCreated)
        return;
      f.BeginInvoke(mi);
    } catch {
    }
  }

  /// <summary>
  /// Uses binary units: for example, 1,572,864 bytes is shown as 1.5 MB.
  /// </summary>
  static string Fmt(long b) {
    double v = b;
    if (v >= 1024.0 * 1024 * 1024)
      return (v / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
    if (v >= 1024.0 * 1024)
      return (v / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    if (v >= 1024.0)
      return (v / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
    return b.ToString(CultureInfo.InvariantCulture) + " B";
  }

  /// <summary>
  /// Seconds are dropped once the time reaches an hour: for example, 3,725 s becomes 1 hour 2
  /// minutes.
  /// </summary>
  static string FmtEta(double sec) {
    if (sec < 0 || double.IsInfinity(sec) || double.IsNaN(sec))
      return "--";
    int s = (int)Math.Round(sec);
    if (s < 60)
      return s + " 秒";
    if (s < 3600)
      return (s / 60) + " 分 " + (s % 60) + " 秒";
    return (s / 3600) + " 小时 " + ((s % 3600) / 60) + " 分";
  }
}
