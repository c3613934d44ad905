// Stands in for the Facebook SDK for .NET (NuGet package "Facebook"), which is not served here:
// only the members that FaceBookUpload calls. Requests go to FACEBOOK_GRAPH_URL, else https://graph.facebook.com.
using System;
using System.Collections.Generic;
using RestSharp;

namespace Facebook
{
    public class FacebookClient
    {
        private string accessToken;

        public string Version { get; set; }

        public FacebookClient(string accessToken)
        {
            this.accessToken = accessToken;
        }

        public object Get(string path, Dictionary<string, object> parameters)
        {
            return Request(Method.GET, path, parameters);
        }

        public object Post(string path, Dictionary<string, object> parameters)
        {
            return Request(Method.POST, path, parameters);
        }

        private object Request(Method method, string path, Dictionary<string, object> parameters)
        {
            string graphUrl = Environment.GetEnvironmentVariable("FACEBOOK_GRAPH_URL") ?? "https://graph.facebook.com";
            var request = new RestRequest(method);
            foreach (var item in parameters)
            {
                request.AddParameter(item.Key, item.Value);
            }
            if (!parameters.ContainsKey("access_token"))
            {
                request.AddParameter("access_token", accessToken);
            }
            var response = new RestClient(graphUrl + "/" + Version + "/" + path).Execute(request);
            // Graph API error replies come back here as a JsonObject holding "error", whereas the
            // SDK throws a FacebookApiException for them.
            return DeserializeJson(response.Content, null);
        }

        /// <summary>
        /// resultType is ignored here, whereas the SDK deserializes into that type when one is
        /// given.
        /// </summary>
        public object DeserializeJson(string json, Type resultType)
        {
            var parsed = SimpleJson.DeserializeObject(json);
            var fields = parsed as IDictionary<string, object>;
            if (fields == null)
            {
                return parsed;
            }
            var result = new JsonObject();
            foreach (var item in fields)
            {
                result.Add(item.Key, item.Value);
            }
            return result;
        }
    }

    public class JsonObject : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class FacebookUploadProgressChangedEventArgs : EventArgs
    {
        public int ProgressPercentage { get; set; }
    }
}
