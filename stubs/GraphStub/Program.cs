// GraphStub: a stand-in for Facebook's Graph API, which can't be reached here. It serves on
// 127.0.0.1 only what the FacebookAction plug-in calls, keeps each user's albums and photos in
// memory, and prints a line for each album that it creates and each photo that it stores.
// Usage: GraphStub.exe PORT TOKEN... (each token given is a signed-in user).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LitJson;

namespace GraphStub
{
    internal class Program
    {
        // Access token to user id.
        private Dictionary<string, string> m_userIds = new Dictionary<string, string>();
        // Album id to its owner's user id, and to its name.
        private Dictionary<string, string> m_albumOwners = new Dictionary<string, string>();
        private Dictionary<string, string> m_albumNames = new Dictionary<string, string>();
        // Album id (the user id for the user's own photos) to the photos posted there.
        private Dictionary<string, List<KeyValuePair<string, byte[]>>> m_photos = new Dictionary<string, List<KeyValuePair<string, byte[]>>>();
        private int m_lastId = 100;

        private static void Main(string[] args)
        {
            Program program = new Program();
            for (int i = 1; i < args.Length; i++)
            {
                program.m_userIds[args[i]] = program.NewId();
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:{0}/", args[0]);
            for (;;)
            {
                program.Handle(listener.GetContext());
            }
        }

        private string NewId()
        {
            m_lastId++;
            return m_lastId.ToString();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                request.InputStream.CopyTo(memoryStream);
                body = memoryStream.ToArray();
            }
            string path = request.Url.AbsolutePath.Trim('/');
            // The token is read only from the query string or a multipart field, while the real
            // Graph API also takes it from an Authorization Bearer header or a URL-encoded POST
            // body.
            string token = request.QueryString["access_token"];
            string fileName = null;
            byte[] fileBytes = null;
            if (request.HttpMethod == "POST" && request.ContentType.StartsWith("multipart/form-data"))
            {
                // Latin-1 maps each byte to one character, so the file part keeps its bytes.
                Encoding latin1 = Encoding.GetEncoding(28591);
                string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
                foreach (string part in latin1.GetString(body).Split(new string[] { boundary }, StringSplitOptions.None))
                {
                    int headerEnd = part.IndexOf("\r\n\r\n");
                    if (headerEnd < 0)
                    {
                        continue;
                    }
                    string header = part.Substring(0, headerEnd);
                    string content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                    // The photo is bound from the file part named source, as the Graph API takes it.
                    Match file = Regex.Match(header, "filename=\"([^\"]*)\"");
                    if (file.Success && Regex.IsMatch(header, "\\bname=\"source\""))
                    {
                        fileName = file.Groups[1].Value;
                        fileBytes = latin1.GetBytes(content);
                    }
                    else if (Regex.IsMatch(header, "\\bname=\"?access_token\\b"))
                    {
                        token = Uri.UnescapeDataString(content);
                    }
                }
            }

            string userId;
            if (token == null || !m_userIds.TryGetValue(token, out userId))
            {
                Reply(context, 400, Error("Invalid OAuth access token.", "OAuthException", 190));
                return;
            }
            JsonData result = new JsonData();
            if (request.HttpMethod == "GET" && path == "me")
            {
                result["id"] = userId;
                // The name is made from the id here, not taken from the user's profile as the real
                // API gives it.
                result["name"] = "User " + userId;
            }
            else if (request.HttpMethod == "GET" && path == "me/albums")
            {
                JsonData data = new JsonData();
                data.SetJsonType(JsonType.Array);
                foreach (KeyValuePair<string, string> album in m_albumOwners)
                {
                    if (album.Value == userId)
                    {
                        JsonData albumJson = new JsonData();
                        albumJson["id"] = album.Key;
                        albumJson["name"] = m_albumNames[album.Key];
                        data.Add(albumJson);
                    }
                }
                // All albums come back in one data array with no paging object, unlike the real
                // API, which pages its edge lists.
                result["data"] = data;
            }
            else if (request.HttpMethod == "POST" && path == "me/albums")
            {
                string name = Regex.Match(Encoding.UTF8.GetString(body), "(?:^|&)name=([^&]*)").Groups[1].Value;
                string albumId = NewId();
                m_albumOwners[albumId] = userId;
                m_albumNames[albumId] = Uri.UnescapeDataString(name.Replace('+', ' '));
                Console.WriteLine("album {0} created: {1}", albumId, m_albumNames[albumId]);
                result["id"] = albumId;
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/photos") && fileBytes != null)
            {
                string albumId = path.Substring(0, path.Length - "/photos".Length);
                if (albumId == "me")
                {
                    albumId = userId;
                }
                else if (!m_albumOwners.ContainsKey(albumId) || m_albumOwners[albumId] != userId)
                {
                    Reply(context, 400, Error("Unsupported post request: no album " + albumId + ".", "GraphMethodException", 100));
                    return;
                }
                if (!m_photos.ContainsKey(albumId))
                {
                    m_photos[albumId] = new List<KeyValuePair<string, byte[]>>();
                }
                m_photos[albumId].Add(new KeyValuePair<string, byte[]>(fileName, fileBytes));
                Console.WriteLine("photo stored in album {0}: {1}, {2} bytes", albumId, fileName, fileBytes.Length);
                result["id"] = NewId();
            }
            else
            {
                Reply(context, 400, Error("Unknown path components: /" + path, "OAuthException", 2500));
                return;
            }
            Reply(context, 200, result);
        }

        private static JsonData Error(string message, string type, int code)
        {
            JsonData error = new JsonData();
            error["message"] = message;
            error["type"] = type;
            error["code"] = code;
            JsonData result = new JsonData();
            result["error"] = error;
            return result;
        }

        private static void Reply(HttpListenerContext context, int status, JsonData json)
        {
            byte[] content = Encoding.UTF8.GetBytes(json.ToJson());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }
}
