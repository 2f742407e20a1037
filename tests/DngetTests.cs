/*
 * Integration tests that launch dnget.exe through mono against a local HttpListener, then check
 * its console output and the files it writes. Each test instance gets its own temp folder, free
 * port and listener. The constructor starts the listener and a background Serve loop. Url
 * registers a path before Run starts the process, and Dispose closes the listener, which ends the
 * loop, then deletes the folder. Requests counts the requests accepted, so a test can check
 * whether dnget contacted the server at all.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace dnget.Tests
{
    /// <summary>
    /// Runs the built dnget.exe under mono, in a fresh temp folder, against an HttpListener on 127.0.0.1.
    /// </summary>
    public class DngetTests : IDisposable
    {
        // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/dnget.exe
        private static readonly DirectoryInfo TestBin = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// From tests/bin/Debug/net10.0 four Parent steps reach the folder above tests, and
        /// TestBin.Parent.Name supplies the configuration name, here Debug, so the path becomes
        /// src/bin/Debug/net48/dnget.exe.
        /// </summary>
        private static readonly string Exe = Path.Combine(TestBin.Parent!.Parent!.Parent!.Parent!.FullName, "src", "bin", TestBin.Parent.Name, "net48", "dnget.exe");

        // A 2 x 3 RGB PNG.
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAIAAAA2iEnWAAAAEElEQVR42mP4zwAE/xlQKAA+1gX7ttb52gAAAABJRU5ErkJggg==");

        /// <summary>
        /// Created per instance, so each test that xUnit constructs runs dnget in its own empty
        /// working folder.
        /// </summary>
        private readonly string Dir = Directory.CreateTempSubdirectory("dnget").FullName;
        private readonly HttpListener Listener = new HttpListener();
        /// <summary>
        /// Maps a request's absolute path to the content type and body to send; a path not listed
        /// here gets a 404.
        /// </summary>
        private readonly Dictionary<string, (string Type, byte[] Body)> Served = new Dictionary<string, (string, byte[])>();
        /// <summary>
        /// FreePort releases its probe before the listener binds, so the chosen port is only known
        /// to have been free a moment earlier.
        /// </summary>
        private readonly string Host = "127.0.0.1:" + FreePort();
        private int Requests;

        public DngetTests()
        {
            Listener.Prefixes.Add("http://" + Host + "/");
            Listener.Start();
            // Not awaited; Serve returns when GetContextAsync throws after Dispose closes the
            // listener.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            Listener.Close();
            Directory.Delete(Dir, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; stopping the probe frees it for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await Listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Counted before the path lookup, so 404s and aborted responses are included too.
                Interlocked.Increment(ref Requests);
                try
                {
                    if (Served.TryGetValue(ctx.Request.Url!.AbsolutePath, out var item))
                    {
                        ctx.Response.ContentType = item.Type;
                        if (ctx.Request.Url.AbsolutePath == "/chunked")
                        { // 512-byte chunks, so dnget reads the body in many short reads
                            ctx.Response.SendChunked = true;
                            // Each slice is exactly 512 bytes, so a body served here must be a
                            // multiple of 512 bytes long; the 3 MiB body below gives 3145728 / 512
                            // = 6144 chunks.
                            for (int i = 0; i < item.Body.Length; i += 512) await ctx.Response.OutputStream.WriteAsync(item.Body.AsMemory(i, 512));
                        }
                        else
                        {
                            ctx.Response.ContentLength64 = item.Body.Length;
                            await ctx.Response.OutputStream.WriteAsync(item.Body);
                        }
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    // If a write throws because dnget stopped reading, Close is skipped, the catch
                    // swallows the error and the loop goes on to the next request.
                    ctx.Response.Close();
                }
                catch (Exception) { } // dnget stops reading a response that is too large.
            }
        }

        /// <summary>
        /// A later call with the same path replaces the earlier entry.
        /// </summary>
        private string Url(string path, string type, byte[] body)
        {
            Served[path] = (type, body);
            return "http://" + Host + path;
        }

        private string Run(params string[] args)
        {
            // Only stdout is redirected, and it is read to the end before WaitForExit, so the
            // child never blocks on a full pipe. MONO_IOMAP lets mono accept Windows-style paths
            // such as sub\ used below.
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            start.Environment["MONO_IOMAP"] = "all";
            start.ArgumentList.Add(Exe);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Builds a pattern for generated names: today's date as MMddyy, one to four digits, then
        /// the escaped extension. For ".htm" this is ^MMddyy\d{1,4}\.htm$; an empty extension
        /// requires no extension at all.
        /// </summary>
        private static string MadeName(string extension) => "^" + DateTime.Now.ToString("MMddyy") + @"\d{1,4}" + Regex.Escape(extension) + "$";

        /// <summary>
        /// Returns the text before " was received." on any output line, or an empty string when no
        /// line matches.
        /// </summary>
        private static string Received(string output) => Regex.Match(output, @"^(.+) was received\.", RegexOptions.Multiline).Groups[1].Value;

        [Fact]
        public void HelpShowsUsage()
        {
            // Both no arguments and -? must print the usage text.
            foreach (string output in new[] { Run(), Run("-?") })
            {
                Assert.Contains("How to use:", output);
                Assert.Contains("dnget WebURL [SaveFileName]", output);
            }
        }

        [Fact]
        public void SavesUnderGivenName()
        {
            byte[] csv = Encoding.UTF8.GetBytes("id,name\r\n1,\u00e9t\u00e9\r\n");
            string output = Run(Url("/data.csv", "text/csv", csv), "mine.csv");
            Assert.Contains("mine.csv was received.", output);
            Assert.Equal(csv, File.ReadAllBytes(Path.Combine(Dir, "mine.csv")));
        }

        [Fact]
        public void MakesNameFromDateAndContentType()
        {
            string html = Received(Run(Url("/page", "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<p>hi</p>"))));
            Assert.Matches(MadeName(".htm"), html);
            Assert.True(File.Exists(Path.Combine(Dir, html)));

            string blob = Received(Run(Url("/blob", "application/octet-stream", new byte[] { 1, 2, 3 })));
            Assert.Matches(MadeName(""), blob);
            Assert.True(File.Exists(Path.Combine(Dir, blob)));
        }

        [Fact]
        public void TrailingBackslashSavesMadeNameInFolder()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            string output = Run(Url("/page", "text/html", Encoding.UTF8.GetBytes("<p>hi</p>")), "sub\\");
            Assert.StartsWith("sub\\", Received(output));
            Assert.Matches(MadeName(".htm"), Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(Dir, "sub")))));
        }

        [Fact]
        public void ImageNameGoesThroughSystemDrawing()
        {
            Assert.Contains("pic.png was received.", Run(Url("/img", "image/png", Png), "pic.png"));
            byte[] saved = File.ReadAllBytes(Path.Combine(Dir, "pic.png"));
            // 24 bytes is the 8-byte signature plus IHDR's 4-byte length, 4-byte type, 4-byte
            // width and 4-byte height.
            Assert.Equal(Png[..24], saved[..24]); // PNG signature and IHDR with width 2, height 3

            // A text body saved under a .png name must fail instead of being written.
            string output = Run(Url("/text", "text/plain", Encoding.UTF8.GetBytes("not an image")), "bad.png");
            Assert.Contains("Error processing", output);
            Assert.DoesNotContain("was received", output);
        }

        [Fact]
        public void ChecksUrlScheme()
        {
            Url("/data.csv", "text/csv", Encoding.UTF8.GetBytes("a,b"));
            // A scheme-relative URL starting with // is accepted and makes exactly one request.
            Assert.Contains("got.csv was received.", Run("//" + Host + "/data.csv", "got.csv"));
            Assert.Equal(1, Requests);

            foreach (string bad in new[] { "ftp://" + Host + "/data.csv", "notaurl" })
            {
                Assert.Equal("Error: " + bad + " is not a valid URL.", Run(bad, "bad.csv").Trim());
            }
            // Both rejected URLs fail before any request, so the count stays at 1 and no file
            // appears.
            Assert.Equal(1, Requests);
            Assert.False(File.Exists(Path.Combine(Dir, "bad.csv")));
        }

        [Fact]
        public void FailedDownloadPrintsError()
        {
            // The second URL uses a fresh port that nothing listens on, so the connection itself
            // fails.
            foreach (string url in new[] { "http://" + Host + "/missing", "http://127.0.0.1:" + FreePort() + "/x" })
            {
                string output = Run(url, "out.txt");
                Assert.Contains("Error processing " + url, output);
                Assert.Contains("Check your save path and source URL for valid resource.", output);
                Assert.DoesNotContain("was received", output);
            }
        }

        [Fact]
        public void CopyStopsAt16MiB()
        {
            // 17,000,000 bytes exceeds 16 MiB (16,777,216) by 222,784 bytes, so dnget must stop
            // and report an error.
            string output = Run(Url("/big", "application/octet-stream", new byte[17 * 1000 * 1000]), "big.bin");
            Assert.Contains("Error processing", output);
            Assert.Contains("Timeout or download too large.", output);
            Assert.DoesNotContain("was received", output);

            byte[] body = new byte[3 * 1024 * 1024];
            new Random(1).NextBytes(body);
            // Seed 1 makes the random body repeatable. The 3 MiB body is well under the limit and
            // must arrive intact through the many short reads.
            Assert.Contains("chunked.bin was received.", Run(Url("/chunked", "application/octet-stream", body), "chunked.bin"));
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(Dir, "chunked.bin")));
        }
    }
}
