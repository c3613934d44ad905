/*
 * Runs the GraphApi stub as a separate dotnet process on a free loopback port, points process-wide
 * environment variables at it, and drives real FaceBookApi uploads against it. GraphApiServer is
 * an xUnit class fixture, so one server and one temporary Videos folder serve both tests and are
 * removed afterwards. Upload writes the bytes to a file in that folder, starts the upload and
 * blocks until OnFinished fires. One test checks that a 2.5 MB video arrives intact with its
 * fields and trace entry, and the other checks that a bad token or a wrong base URL yields "Upload
 * failed".
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace FaceBookUpload.Tests
{
    public class GraphApiServer : IDisposable
    {
        public readonly string Videos = Directory.CreateTempSubdirectory().FullName;
        private readonly Process process;

        public GraphApiServer()
        {
            // Port 0 makes the OS pick a free port, which is released again so the stub can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string url = "http://127.0.0.1:" + port;
            // These variables apply to the whole test process, so code that reads them later sees
            // the stub's address.
            foreach (var name in new[] { "FACEBOOK_GRAPH_URL", "FACEBOOK_GRAPH_VIDEO_URL", "HTTP_PROXY" })
            {
                Environment.SetEnvironmentVariable(name, url);
            }
            // The Users setting maps token1 to user id 1001. Videos sends the stub's output into
            // the folder that the tests read.
            process = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "GraphApi.dll"), "--urls", url, "--Users:token1", "1001", "--Videos", Videos });
            // The loop tries up to 100 times, 200 ms apart. On the 100th failure the filter is
            // false and the SocketException escapes, so the fixture fails.
            for (int tries = 1; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // The stub is stopped before its folder is deleted, so it no longer writes into the
            // folder.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Videos, true);
        }
    }

    public class FaceBookApiTests(GraphApiServer server) : IClassFixture<GraphApiServer>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these lists start empty in each test.
        /// </summary>
        private readonly List<string> titles = new List<string>();
        private readonly List<int> progress = new List<int>();

        private (string error, string videoUrl) Upload(string accessToken, byte[] video)
        {
            string file = Path.Combine(server.Videos, "input");
            File.WriteAllBytes(file, video);
            var finished = new TaskCompletionSource<(string, string)>();
            var api = new FaceBookApi(accessToken, "My title", "My description", "true", "tag1,tag2", file);
            api.OnTitleChange += titles.Add;
            api.OnProgress += progress.Add;
            api.OnFinished += (error, videoUrl) => finished.SetResult((error, videoUrl));
            api.StartUpload();
            // Wait returns false after 60 seconds, which makes the test fail instead of hanging.
            Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(60)));
            return finished.Task.Result;
        }

        [Fact]
        public void UploadsVideoInChunksAndTracesIt()
        {
            // With the stub's 1000000-byte limit this gives three transfers: 0–1000000,
            // 1000000–2000000 and 2000000–2500000.
            var video = new byte[2500000];
            Random.Shared.NextBytes(video);

            var (error, videoUrl) = Upload("token1", video);

            Assert.Equal("", error);
            Assert.StartsWith("https://www.facebook.com/", videoUrl);
            // The rest of the URL is the video id, which the stub also uses as the file name.
            string id = videoUrl.Substring("https://www.facebook.com/".Length);
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(server.Videos, id + ".mp4")));
            var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(server.Videos, id + ".json")));
            Assert.Equal(new Dictionary<string, string> { ["title"] = "My title", ["description"] = "My description", ["content_tags"] = "tag1,tag2", ["published"] = "true" }, fields);
            Assert.Equal(new[] { "Start upload...", "Start transfer data...", "Finish transfer data..." }, titles);
            Assert.Equal(100, progress.Last());
            // The stub appends each raw trace query string to trace.log. The "&" checks that the
            // videoid value ends there.
            Assert.Contains("videoid=" + id + "&", File.ReadAllText(Path.Combine(server.Videos, "trace.log")));
        }

        [Fact]
        public void UnknownTokenOrNoGraphApiEndsInUploadFailed()
        {
            // "unknown" is not under Users, so the stub answers with error 190.
            Assert.Equal(("Upload failed", ""), Upload("unknown", new byte[1000]));
            foreach (var name in new[] { "FACEBOOK_GRAPH_URL", "FACEBOOK_GRAPH_VIDEO_URL" })
            {
                string url = Environment.GetEnvironmentVariable(name);
                // The added segment makes every request miss the stub's routes. The finally block
                // restores the URL for later uploads.
                Environment.SetEnvironmentVariable(name, url + "/offline");
                try
                {
                    Assert.Equal(("Upload failed", ""), Upload("token1", new byte[1000]));
                }
                finally
                {
                    Environment.SetEnvironmentVariable(name, url);
                }
            }
        }
    }
}
