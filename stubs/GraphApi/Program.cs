// Stands in for the Facebook Graph API's user lookup and resumable video upload, and for the trace server.
// Like the Graph API, it names the range of each next chunk (start_offset to end_offset, 1000000 bytes at most).
// Configuration: Users:<access token> = <user id>; Videos = the folder that finished videos and trace.log go to.
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.Create(args);
var users = app.Configuration.GetSection("Users");
string videos = app.Configuration["Videos"];
var sessions = new ConcurrentDictionary<string, Session>();

IResult Error(string message, int code) => Results.Json(new { error = new { message, type = "OAuthException", code } }, statusCode: 400);
string UserOf(string token) => token == null ? null : users[token];
string NewId() => Random.Shared.NextInt64(100000000000000, 999999999999999).ToString();
long EndOffset(Session session) => Math.Min(session.Data.Length + 1000000, session.Size);

// Only id is returned here, whereas the Graph API's /me also gives name by default.
app.MapGet("/{version}/me", (string access_token) =>
    UserOf(access_token) is string id ? Results.Json(new { id }) : Error("Invalid OAuth access token.", 190));

app.MapPost("/{version}/{user}/videos", async (string user, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string Value(string key) => form[key].FirstOrDefault() ?? request.Query[key].FirstOrDefault();
    string id = UserOf(Value("access_token"));
    if (id == null || (user != id && user != "me"))
    {
        return Error("Invalid OAuth access token.", 190);
    }
    sessions.TryGetValue(Value("upload_session_id") ?? "", out var session);
    switch (Value("upload_phase"))
    {
        case "start":
            string sessionId = NewId();
            session = sessions[sessionId] = new Session(NewId(), long.Parse(Value("file_size")), new MemoryStream());
            return Results.Json(new { video_id = session.VideoId, upload_session_id = sessionId, start_offset = "0", end_offset = EndOffset(session).ToString() });
        case "transfer":
            var chunk = form.Files["video_file_chunk"];
            if (session == null || session.Data.Length.ToString() != Value("start_offset") || session.Data.Length + chunk?.Length != EndOffset(session))
            {
                return Error("Invalid upload session, start offset or chunk size.", 100);
            }
            await chunk.CopyToAsync(session.Data);
            return Results.Json(new { start_offset = session.Data.Length.ToString(), end_offset = EndOffset(session).ToString() });
        case "finish":
            if (session == null || session.Data.Length != session.Size)
            {
                return Results.Json(new { success = false });
            }
            string file = Path.Combine(videos, session.VideoId);
            await File.WriteAllBytesAsync(file + ".mp4", session.Data.ToArray());
            var fields = new[] { "title", "description", "content_tags", "published" }.ToDictionary(key => key, Value);
            await File.WriteAllTextAsync(file + ".json", JsonSerializer.Serialize(fields));
            return Results.Json(new { success = true });
    }
    // An upload that sends a source file and no upload_phase gets this error here, whereas the
    // Graph API accepts it as a single-request upload.
    return Error("Invalid upload_phase.", 100);
});

app.MapGet("/api/trace/upload/", (HttpRequest request) =>
    File.AppendAllText(Path.Combine(videos, "trace.log"), request.QueryString.Value + "\n"));

app.Run();

record Session(string VideoId, long Size, MemoryStream Data);
