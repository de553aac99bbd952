// Stand-in for the HttpServer library that Intelli-M Access serves its plug-ins with:
// a request as the host hands it to a controller, and its url-encoded fields.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace HttpServer
{
    public class HttpRequest
    {
        public const string FormContentType = "application/x-www-form-urlencoded";

        public HttpRequest(string queryString, string contentType, string body)
        {
            this.QueryString = new HttpInput(queryString);
            this.Form = new HttpInput(contentType == FormContentType ? body : string.Empty);
            this.Body = body;
        }

        public HttpInput QueryString { get; private set; }

        public HttpInput Form { get; private set; }

        public string Body { get; private set; }
    }

    /// <summary>
    /// The url-encoded fields of a query string or a form
    /// </summary>
    public class HttpInput
    {
        private string _text;
        private List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public HttpInput(string urlEncoded)
        {
            this._text = urlEncoded ?? string.Empty;

            foreach (var field in this._text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = field.Split(new[] { '=' }, 2);
                this._fields.Add(new KeyValuePair<string, string>(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : string.Empty));
            }
        }

        /// <summary>
        /// The fields as one JSON object (asJson), or as they came: a repeated name becomes an array,
        /// a dotted name (DataOut.PortNames) a nested object.
        /// </summary>
        public string ToString(bool asJson)
        {
            if (!asJson)
            {
                return this._text;
            }

            var root = new JObject();
            foreach (var field in this._fields)
            {
                string[] path = field.Key.Split('.');
                JObject parent = root;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    if (!(parent[path[i]] is JObject))
                    {
                        parent[path[i]] = new JObject();
                    }
                    parent = (JObject)parent[path[i]];
                }

                string name = path[path.Length - 1];
                JToken existing = parent[name];
                if (existing == null)
                {
                    parent[name] = field.Value;
                }
                else if (existing is JArray)
                {
                    ((JArray)existing).Add(field.Value);
                }
                else
                {
                    parent[name] = new JArray(existing, field.Value);
                }
            }
            return root.ToString();
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}

namespace HttpServer.MVC.Controllers
{
    /// <summary>
    /// A controller the host routes requests to; the host clones it for each request
    /// </summary>
    public abstract class RequestController
    {
        public HttpRequest Request { get; set; }

        public abstract object Clone();
    }
}
