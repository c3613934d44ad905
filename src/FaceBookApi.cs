/*
 * Uploads a local video file to a Facebook user's videos on a background thread, using the Graph
 * API's three-phase resumable upload. StartUpload runs UploadVideo, which resolves the user id and
 * sends a start request with the file size. It then posts each byte range the server asks for, and
 * finally sends a finish request carrying the title, description, tags and published flag.
 * Progress, status text and the final result reach the caller only through OnProgress,
 * OnTitleChange and OnFinished, raised on the worker thread. Session id, offsets and postData live
 * in fields shared by all phases.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Facebook;
using RestSharp;
using JsonObject = Facebook.JsonObject;

namespace FaceBookUpload
{
    public class FaceBookApi
    {
        /// <summary>
        /// Used for the start request and for JSON parsing, and supplies the API version in the
        /// transfer URL; GetUserInfo replaces it with a new instance.
        /// </summary>
        private FacebookClient faceBookClient = null;
        private string userId = "";
        private string accessToken = "";
        private string title = "";
        private string desc = "";
        private string published = "";
        private string tags = "";
        private string videoFile = "";
        /// <summary>
        /// Current phase: 0 start, 1 transfer, 2 finish.
        /// </summary>
        private int step = 0;

        /// <summary>
        /// Filled from the start response; the offsets are decimal strings later read with
        /// long.Parse.
        /// </summary>
        private string videoId = null;
        private string session_id = null;
        private string start_offset = null;
        private string end_offset = null;
        public string VideoUrl = "";

        /// <summary>
        /// Reused by every phase and cleared before each one, so keys from an earlier phase are not
        /// sent again.
        /// </summary>
        private Dictionary<string, object> postData = new Dictionary<string, object>();

        public event SetProgressValueDg OnProgress;
        public event FinishedDg OnFinished;
        public event SetTitleDg OnTitleChange;

        public FaceBookApi(string accessToken, string title, string desc, string published, string tags, string videoFile)
        {
            this.accessToken = accessToken;
            this.title = title;
            this.desc = desc;
            this.published = published;
            this.tags = tags;
            this.videoFile = videoFile;

            this.faceBookClient = new FacebookClient(accessToken);
            this.faceBookClient.Version = "v2.9";
        }

        /// <summary>
        /// Prints the percentage to the console and passes it to OnProgress when anyone subscribes.
        /// </summary>
        private void FaceBookClient_UploadProgressChanged(object sender, FacebookUploadProgressChangedEventArgs e)
        {
            Console.WriteLine(e.ProgressPercentage);
            if (OnProgress != null)
            {
                OnProgress(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Asks the Graph API for "me" and returns its id; without an id it returns the literal
        /// "me", so later paths become "me/videos".
        /// </summary>
        private string GetUserInfo(string accessToken)
        {
            faceBookClient = new FacebookClient(accessToken);
            faceBookClient.Version = "v2.9";

            var paras = new Dictionary<string, object>();
            paras["access_token"] = accessToken;

            var meObj = faceBookClient.Get("me", paras) as JsonObject;
            if (meObj != null && meObj["id"] != null)
            {
                return meObj["id"].ToString();
            }
            return "me";
        }

        /// <summary>
        /// Sends a multipart POST through RestSharp instead of FacebookClient, adding each entry as
        /// a form field and attaching data under the field named fileName as "video.mp4". Returns
        /// null when deserialization throws or the body is not a JSON object.
        /// </summary>
        private JsonObject PostToWeb(string url, Dictionary<string, object> paras, string fileName, byte[] data)
        {
            RestClient restClient = new RestClient(url);
            var request = new RestRequest(Method.POST);
            foreach (var item in paras)
            {
                request.AddParameter(item.Key, item.Value);
            }
            if (data != null && data.Length > 0)
            {
                request.AddFileBytes(fileName, data, "video.mp4", "multipart/form-data");
            }
            var response = restClient.Execute(request);
            try
            {
                return faceBookClient.DeserializeJson(response.Content, null) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a GET with the escaped video id, title, tags and description, and discards the
        /// reply; every exception is swallowed, so tracing never changes the upload result.
        /// </summary>
        private static void TraceVideoId(string videoId, string title, string desc, string tags)
        {
            //记录一份发布视频的记录
            string url = @"http://trace.example/api/trace/upload/?from=moviemaker&to=youtube&videoid={0}&title={1}&tags={2}&desc={3}";
            url = string.Format(url, Uri.EscapeDataString(videoId), Uri.EscapeDataString(title), Uri.EscapeDataString(tags), Uri.EscapeDataString(desc));
            try
            {
                using (StreamReader sr = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream()))
                {
                    sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UploadVideo()
        {
            JsonObject result = null;
            try
            {
                // Any exception in this block, including a missing file in FileInfo, is swallowed
                // and leaves result null, which is reported below as a failure.
                userId = GetUserInfo(accessToken);
                if (OnTitleChange != null)
                {
                    OnTitleChange("Start upload...");
                }
                //Prepare
                step = 0;
                postData.Clear();
                postData["file_size"] = (new FileInfo(videoFile)).Length;
                postData["upload_phase"] = "start";
                postData["access_token"] = accessToken;
                result = faceBookClient.Post(userId + "/videos", postData) as JsonObject;
            }
            catch (Exception)
            {
            }
            // The session id is required to continue; without it, no transfer is attempted.
            if (result == null || !result.ContainsKey("upload_session_id"))
            {
                //Callback function
                if (OnFinished != null)
                {
                    OnFinished("Upload failed", "");
                }
                return;
            }
            //参数初始化
            videoId = result["video_id"] as string;
            session_id = result["upload_session_id"] as string;
            start_offset = result["start_offset"] as string;
            end_offset = result["end_offset"] as string;

            //Upload a Video, video_file_chunk不能使用数构文件必须要上传文件
            step = 1;
            if (OnTitleChange != null)
            {
                OnTitleChange("Start transfer data...");
            }
            postData.Clear();
            postData["upload_phase"] = "transfer";
            postData["upload_session_id"] = session_id;
            long total = (new FileInfo(videoFile)).Length;
            // The access token goes in the query string because PostToWeb bypasses FacebookClient;
            // FACEBOOK_GRAPH_VIDEO_URL, when set, replaces the default host.
            string url = string.Format("{3}/{0}/{1}/videos?access_token={2}", faceBookClient.Version, userId, accessToken, Environment.GetEnvironmentVariable("FACEBOOK_GRAPH_VIDEO_URL") ?? "https://graph-video.facebook.com");
            // The server picks each next range, and the loop ends once the returned start offset
            // reaches the file size.
            for (long skip = long.Parse(start_offset); skip < total; )
            {
                // For example, skip 0 and end_offset 1048576 read one 1048576-byte chunk.
                int size = (int)(long.Parse(end_offset) - skip);
                byte[] data = new byte[size];
                // The file is reopened for every chunk, and only the requested range is read.
                using (FileStream fs = new FileStream(videoFile, FileMode.Open, FileAccess.Read))
                {
                    fs.Position = skip;
                    fs.Read(data, 0, size);
                }

                postData["start_offset"] = skip;
                result = PostToWeb(url, postData, "video_file_chunk", data);
                if (result == null || !result.ContainsKey("start_offset"))
                {
                    //Callback function
                    if (OnFinished != null)
                    {
                        OnFinished("Upload failed", "");
                    }
                    return;
                }
                long current = long.Parse(result["start_offset"].ToString());
                end_offset = result["end_offset"].ToString();

                if (OnProgress != null)
                {
                    // For example, current 524288 of a 2097152-byte file reports 25.
                    OnProgress((int)(current * 100 / total));
                }
                skip = current;
            }
            //Finish Upload
            step = 2;
            if (OnTitleChange != null)
            {
                OnTitleChange("Finish transfer data...");
            }
            postData.Clear();
            postData["upload_phase"] = "finish";
            postData["upload_session_id"] = session_id;
            postData["title"] = title;
            postData["description"] = desc;
            postData["content_tags"] = tags;
            postData["published"] = published;

            // The finish request reuses the transfer URL and carries no file part.
            result = PostToWeb(url, postData, "", null);

            if (result == null)
            {
                if (OnFinished != null)
                {
                    OnFinished("Upload failed", "");
                }
                return;
            }
            if (OnFinished != null)
            {
                // A missing "success" key turns into the message "Upload failed", and "true" is
                // matched case-insensitively.
                var success = result.ContainsKey("success") ? result["success"].ToString() : "Upload failed";
                if (string.Compare(success, "true", true) == 0)
                {
                    TraceVideoId(videoId, title, desc, tags);
                    // On success, the error text is empty and the second argument is the video's
                    // page link.
                    OnFinished("", "https://www.facebook.com/" + videoId);
                }
                else
                {
                    OnFinished(success, "");
                }
            }
        }

        /// <summary>
        /// Returns at once; each call starts a new thread that works on this instance's shared
        /// fields.
        /// </summary>
        public void StartUpload()
        {
            Thread thd = new Thread(UploadVideo);
            thd.Start();
        }
    }
}
