/*
 * Uploads a batch of files to a user's account on the Graph service and keeps its own settings as
 * XML. DoAction drives the work: it checks the stored access token with a /me request and, when
 * that fails, runs the sign-in dialog on a separate STA thread. It then resolves or creates the
 * target album in PrepareAlbum and posts each queued file as a multipart request, raising
 * ProgressChanged after each one, until Cancel sets the flag. AccessToken, AlbumName and AlbumId
 * are shared state: PrepareAlbum may rewrite AlbumId, and WriteXml and ReadXml store all three,
 * with the token encrypted under the type id string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using Mivolix.Action;
using LitJson;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using Mivolix.DocumentCapture.UI;
using FacebookAction;

namespace Mivolix.DocumentCapture.Action
{
    /// <summary>
    /// The root name must equal the scope name ReadXml passes to ParseTree, because reading stops
    /// at the closing tag of that name.
    /// </summary>
    [XmlRoot("FacebookAction")]
    public class FacebookActionImpl : Mivolix.Action.IAction, IXmlSerializable
    {
        /// <summary>
        /// Files queued by AddFile. Nothing in this class removes entries, so each DoAction call
        /// uploads the whole list.
        /// </summary>
        private List<IFileInfo> m_files = new List<IFileInfo>();
        private string m_accessToken;
        /// <summary>
        /// Set by Cancel and checked before each upload, so the file being sent at that moment
        /// still completes.
        /// </summary>
        private bool m_cancelled;
        private string m_folder;
        private Guid m_id;
        private string m_name;
        private System.ComponentModel.ProgressChangedEventHandler m_progressChanged;
        /// <summary>
        /// Carries an exception from the sign-in thread back to DoAction, which rethrows it after
        /// Join.
        /// </summary>
        private Exception m_loginError;
        private string m_albumName;
        private string m_albumId;
        /// <summary>
        /// XmlSerializer uses this constructor before ReadXml runs, so any element missing from the
        /// file keeps these defaults; AccessToken and Folder start as null.
        /// </summary>
        public FacebookActionImpl()
        {
            Id = Guid.NewGuid();
            AlbumId = string.Empty;
            AlbumName = string.Empty;
        }

        /// <summary>
        /// Copies name, id, token and album fields only. The copy gets an empty file list and a
        /// null Folder.
        /// </summary>
        public FacebookActionImpl(FacebookActionImpl action)
        {
            Name = action.Name;
            Id = action.Id;
            AccessToken = action.AccessToken;
            AlbumName = action.AlbumName;
            AlbumId = action.AlbumId;
        }

        /// <summary>
        /// The Graph API address, ending in a slash: the FACEBOOK_GRAPH_URL environment variable
        /// where it is set.
        /// </summary>
        private static string GraphUrl
        {
            // Read on every access, so requests built later see a changed variable; callers append
            // paths such as me/photos directly after it.
            get { return Environment.GetEnvironmentVariable("FACEBOOK_GRAPH_URL") ?? "https://graph.facebook.com/"; }
        }

        /// <summary>
        /// Only configures method, keep-alive and the 100-continue handshake; it sends nothing
        /// itself.
        /// </summary>
        public static HttpWebRequest MakeRequest(string method, string accessToken, string url)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = method;
            webRequest.KeepAlive = true;
            webRequest.SendChunked = false;
            webRequest.ServicePoint.Expect100Continue = false;

            return webRequest;
        }

        /// <summary>
        /// Streams the file as a single multipart/form-data body: the header from
        /// BuildRequestHeader, the raw file bytes, then the closing boundary. For example, a
        /// 10,000-byte file goes out in chunks of 4096, 4096 and 1808 bytes.
        /// </summary>
        private void UploadFile(string filePath)
        {
            // The boundary is built from the current tick count in hex, so it changes from call to
            // call.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest webRequest = CreateUploadRequest(boundary);
            string package = BuildRequestHeader(filePath, boundary);
            byte[] preContent = System.Text.Encoding.UTF8.GetBytes(package);
            byte[] postContent = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            using (FileStream fStream = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                long fileLength = fStream.Length;
                // ContentLength must equal the exact number of bytes written below, because with
                // write buffering off the length is sent before the body.
                long requestLength = preContent.Length + fileLength + postContent.Length;
                webRequest.ContentLength = requestLength;
                // Without buffering, the body goes straight to the network instead of being held
                // in memory, which is why the total length is computed first.
                webRequest.AllowWriteStreamBuffering = false;

                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    // Write partially formed http request.
                    requestStream.Write(preContent, 0, preContent.Length);

                    // Write the file.
                    int upbytes = 4096;
                    // For an empty file the buffer has length 0, Read returns 0 at once, and only
                    // the header and closing boundary are sent.
                    byte[] buffer = new byte[Math.Min(upbytes, (int)fileLength)];
                    int count = 0;
                    fStream.Seek(0, System.IO.SeekOrigin.Begin);
                    while ((count = fStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        requestStream.Write(buffer, 0, count);
                    }
                    requestStream.Write(postContent, 0, postContent.Length);
                }
            }

            // GetResponse completes the request. An error status from the server throws
            // WebException here, which DoAction turns into an ActionException.
            using (webRequest.GetResponse())
            {
            }
        }

        /// <summary>
        /// Builds the two form parts that come before the file bytes: an access_token field, then
        /// the opening of the source part, which ends with the blank line after its headers so the
        /// raw file can follow directly.
        /// </summary>
        private string BuildRequestHeader(string filePath, string boundary)
        {
            StringBuilder header = new StringBuilder();

            string fieldFormat = "--{0}\r\n" +
                                 "Content-Disposition: form-data; name={1}\r\n\r\n" +
                                 "{2}\r\n";
            header.AppendFormat(
            fieldFormat,
            boundary,
            "access_token",
            Uri.EscapeUriString(AccessToken));

            // The file name is placed in quotes as given, and every file is declared as
            // application/octet-stream whatever its content.
            string fileFormat = "--{0}\r\n" +
                                "Content-Disposition: form-data; name=\"source\"; {1}=\"{2}\"\r\n" +
                                "Content-Type: application/octet-stream\r\n" +
                                "\r\n";

            header.AppendFormat(
              fileFormat,
              boundary,
              "filename",
              Path.GetFileName(filePath));

            return header.ToString();
        }

        /// <summary>
        /// Posts to the album's photos when PrepareAlbum has left an AlbumId, and otherwise to the
        /// account's own photos. KeepAlive is off here, unlike in MakeRequest.
        /// </summary>
        private HttpWebRequest CreateUploadRequest(string boundary)
        {
            HttpWebRequest webRequest = null;
            if (string.IsNullOrEmpty(AlbumId))
            {
                webRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "me/photos");
            }
            else
            {
                webRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + AlbumId + "/photos");
            }
            webRequest.ServicePoint.Expect100Continue = false;
            webRequest.Method = "POST";
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webRequest.KeepAlive = false;

            return webRequest;
        }

        /// <summary>
        /// Sends the name form-encoded and returns the new album's id from the JSON reply. Any
        /// exception, from the network, an HTTP error status or JSON handling, leaves the result as
        /// an empty string, which PrepareAlbum turns into an ActionException.
        /// </summary>
        private string CreateAlbum(string albumName)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "me/albums?access_token=" + AccessToken);
            string result = string.Empty;
            try
            {
                webRequest.Method = "POST";
                webRequest.SendChunked = false;
                webRequest.ServicePoint.Expect100Continue = false;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // EscapeDataString percent-encodes spaces and reserved characters; for example,
                // "Trip 2" is sent as name=Trip%202.
                string content = "name=" + Uri.EscapeDataString(albumName);
                byte[] byteContent = System.Text.Encoding.UTF8.GetBytes(content);
                webRequest.ContentLength = byteContent.Length;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(byteContent, 0, byteContent.Length);
                    // The request body has to be closed before GetResponse is called; the using
                    // block would only close it after the response has been read.
                    stream.Close();
                    using (StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream()))
                    {
                        string streamContent = reader.ReadToEnd();
                        JsonData json = JsonMapper.ToObject(streamContent);
                        result = (string)json["id"];
                    }
                }
            }
            catch
            {
                // Error
            }
            return result;
        }

        /// <summary>
        /// Success only requires an id field in the user's /me response; any error, including an
        /// expired token, gives an empty string.
        /// </summary>
        private string GetAccountId()
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "me?access_token=" + AccessToken);
            string result = string.Empty;
            try
            {
                webRequest.Method = "GET";
                webRequest.SendChunked = false;
                webRequest.ServicePoint.Expect100Continue = false;
                using (StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream()))
                {
                    string streamContent = reader.ReadToEnd();
                    JsonData json = JsonMapper.ToObject(streamContent);
                    result = (string)json["id"];
                }
            }
            catch
            {
                // Error
            }
            return result;
        }

        /// <summary>
        /// Returns name and id pairs from the reply's data array. Any failure returns an empty
        /// array, so to PrepareAlbum a failed request looks the same as an account with no albums.
        /// </summary>
        public AlbumInfo[] GetAlbums()
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "me/albums?access_token=" + AccessToken);
            List<AlbumInfo> albums = new List<AlbumInfo>();
            try
            {
                httpWebRequest.Method = "GET";
                httpWebRequest.SendChunked = false;
                httpWebRequest.ServicePoint.Expect100Continue = false;
                using (StreamReader reader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
                {
                    string streamContent = reader.ReadToEnd();
                    JsonData json = JsonMapper.ToObject(streamContent);
                    // If data is not an array, the result is empty rather than an error.
                    if (json["data"].IsArray)
                    {
                        for (int i = 0; i < json["data"].Count; i++)
                        {
                            string albumName = (string)json["data"][i]["name"];
                            string id = (string)json["data"][i]["id"];
                            AlbumInfo albumInfo = new AlbumInfo(albumName, id);
                            albums.Add(albumInfo);
                        }
                    }
                }
            }
            catch
            {
                // Error when get folder.
            }
            return albums.ToArray();
        }

        /// <summary>
        /// A missing token returns false without any request. Otherwise the token counts as valid
        /// only when the /me request yields an id.
        /// </summary>
        public bool CanLogin()
        {
            try
            {
                if (string.IsNullOrEmpty(AccessToken))
                    return false;
                string accountId = GetAccountId();
                if (string.IsNullOrEmpty(accountId))
                    return false;
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the dialog's token on OK and an empty string otherwise. Unlike Login, it does
        /// not store the token in AccessToken.
        /// </summary>
        public string ShowAuthentificationDialog(IWin32Window window)
        {
            using (AuthenticationForm dialog = new AuthenticationForm())
            {
                // if the dialog is correctly validated, return its access token.
                if (dialog.ShowDialog(window) == DialogResult.OK)
                    return dialog.AccessToken;
            }
            return string.Empty;
        }
        #region IAction interface methods.
        public string AccessToken
        {
            get { return m_accessToken; }
            set { this.m_accessToken = value; }
        }
        public string Folder
        {
            get { return m_folder; }
            set { this.m_folder = value; }
        }
        /// <summary>
        /// There is no duplicate check, so a file added twice is uploaded twice.
        /// </summary>
        public void AddFile(IFileInfo fileInfo)
        {
            m_files.Add(fileInfo);
        }

        /// <summary>
        /// Always returns true. DoAction resets the flag when it starts, so a Cancel made before
        /// DoAction is called has no effect.
        /// </summary>
        public bool Cancel()
        {
            m_cancelled = true;
            return true;
        }

        /// <summary>
        /// Runs on the thread that DoAction creates; that thread's apartment comes from
        /// SetApartmentState there. Exceptions are stored instead of thrown, because an unhandled
        /// exception on this thread would end the process instead of reaching DoAction.
        /// </summary>
        [STAThread]
        private void LoginThreadProc(object action)
        {
            try
            {
                ((FacebookActionImpl)action).Login();
            }
            catch (Exception e)
            {
                m_loginError = e;
            }
        }

        public void DoAction()
        {
            // Both are reset so that a Cancel or sign-in error from an earlier run does not affect
            // this one.
            m_cancelled = false;
            m_loginError = null;

            try
            {
                // The dialog runs on its own STA thread and Join blocks until it closes; a failed
                // or cancelled sign-in is handed back here and ends the action.
                if (!CanLogin())
                {
                    try
                    {
                        // The STA model is required when the sign-in dialog is displayed.
                        Thread thread = new Thread(new ParameterizedThreadStart(LoginThreadProc));
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start(this);
                        thread.Join();
                    }
                    catch { }
                    // A dialog that was not confirmed with OK reaches this point as the
                    // ActionException Login throws.
                    if (m_loginError != null)
                        throw m_loginError;
                }
                // PrepareAlbum runs after sign-in because its requests use AccessToken.
                PrepareAlbum();
                int progress = 0;
                foreach (IFileInfo file in m_files)
                {
                    if (m_cancelled)
                        break;
                    UploadFile(file.FileName);
                    progress++;

                    // The percentage uses whole-number division: with 3 files it reports 33, 66
                    // and 100.
                    if (m_progressChanged != null)
                        m_progressChanged(this, new System.ComponentModel.ProgressChangedEventArgs(100 * progress / m_files.Count, null));
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception e)
            {
                // Every failure, including ActionExceptions from PrepareAlbum and Login, is
                // rethrown as a new ActionException carrying only the message.
                throw new ActionException(e.Message);
            }
        }

        /// <summary>
        /// Keeps a saved AlbumId only when it appears among the account's albums. Otherwise, when
        /// AlbumName is set, it looks for an exact, case-sensitive name match and creates the album
        /// if none is found. For example, if saved id 123 is absent and the name Trips matches
        /// album 456, AlbumId becomes 456. When the saved id is not found and AlbumName is empty,
        /// AlbumId is left unchanged.
        /// </summary>
        private void PrepareAlbum()
        {
            // Check if the album exists.
            AlbumInfo[] albumInfoArray = GetAlbums();
            if (!string.IsNullOrEmpty(AlbumId))
            {
                foreach (AlbumInfo albumInfo in albumInfoArray)
                {
                    if (albumInfo.Id == AlbumId)
                    {
                        return;
                    }
                }
            }

            if (!string.IsNullOrEmpty(AlbumName))
            {
                // The saved id, if any, was not found: the album is found by name or created.
                AlbumId = string.Empty;
                foreach (AlbumInfo albumInfo in albumInfoArray)
                {
                    if (albumInfo.Name == AlbumName)
                    {
                        AlbumId = albumInfo.Id;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(AlbumId))
                {
                    AlbumId = CreateAlbum(AlbumName);
                    // A failed creation ends the action instead of posting to the user's own photos.
                    if (string.IsNullOrEmpty(AlbumId))
                        throw new ActionException(global::FacebookAction.Properties.Resources.GetFailureToCreateFolder());
                }
            }
        }

        /// <summary>
        /// Shows the dialog modally on the calling thread with TopMost set and no owner window. It
        /// throws the localized sign-in failure unless the dialog closes with OK, and only then
        /// replaces AccessToken.
        /// </summary>
        private void Login()
        {
            using (AuthenticationForm authenticationForm = new AuthenticationForm())
            {
                authenticationForm.TopMost = true;
                if (authenticationForm.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    throw new ActionException(global::FacebookAction.Properties.Resources.GetFailureToLoginFacebook());
                AccessToken = authenticationForm.AccessToken;
            }
        }

        public Guid Id
        {
            get { return m_id; }
            set { m_id = value; }
        }
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Both accessors update the delegate with a compare-and-swap loop. Each pass combines or
        /// removes against the value last seen and retries if another thread changed
        /// m_progressChanged in the meantime, so no subscription is lost and no lock is needed.
        /// </summary>
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                ProgressChangedEventHandler handler = m_progressChanged;
                ProgressChangedEventHandler previous;
                do
                {
                    previous = handler;
                    ProgressChangedEventHandler updated = (ProgressChangedEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<ProgressChangedEventHandler>(ref m_progressChanged, updated, previous);
                }
                while ((object)handler != (object)previous);
            }
            remove
            {
                ProgressChangedEventHandler handler = m_progressChanged;
                ProgressChangedEventHandler previous;
                do
                {
                    previous = handler;
                    ProgressChangedEventHandler updated = (ProgressChangedEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<ProgressChangedEventHandler>(ref m_progressChanged, updated, previous);
                }
                while ((object)handler != (object)previous);
            }
        }

        /// <summary>
        /// XmlSerializer calls WriteXml inside a FacebookAction root element, and
        /// ActionFactory.Create reads that format back.
        /// </summary>
        public void Save(string fileName)
        {
            XmlSerializer XSer = new XmlSerializer(typeof(FacebookActionImpl));
            using (StreamWriter StWriter = new StreamWriter(fileName))
            {
                XSer.Serialize(StWriter, this);
            }
        }

        /// <summary>
        /// Always throws; no parameter can be set on this action.
        /// </summary>
        public void SetParameter(string name, object value)
        {
            throw new NotSupportedException();
        }

        public Guid TypeId
        {
            // Must stay equal to ActionFactory's TypeID, or the factory will not recognize saved
            // actions. The same string is the password for the token in ReadXml and WriteXml.
            get { return new Guid("{B499BE38-8658-408d-80C7-40F1B483B954}"); }
        }
        #endregion

        #region IXmlSerializable interface methods
        /// <summary>
        /// Returning null is the expected result for IXmlSerializable implementations.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Maps each known child element name to a handler that consumes that element. ParseTree
        /// skips unknown elements, so elements can come in any order, and any that are missing keep
        /// the constructor's defaults. PROFILE is read and discarded.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            Dictionary<string, XmlElementFoundEventHandler> handlers = new Dictionary<string, XmlElementFoundEventHandler>();
            handlers.Add("ID", delegate()
            {
                string id = reader.ReadElementString();
                // Accepts the braced form that WriteXml produces with ToString("B"); malformed
                // text throws FormatException and aborts the load.
                Id = new Guid(id);
            });
            handlers.Add("NAME", delegate()
            {
                Name = reader.ReadElementString();
            });
            handlers.Add("PROFILE", delegate()
            {
                reader.ReadElementString();
            });
            handlers.Add("FACEBOOK_FOLDER", delegate()
            {
                AlbumName = reader.ReadElementString();
            });
            handlers.Add("ACCESS_TOKEN", delegate()
            {
                // The password must match the one used in WriteXml; a mismatch throws while the
                // settings are loading. An empty token is written unencrypted and stays empty.
                string accessToken = reader.ReadElementString();
                AccessToken = string.IsNullOrEmpty(accessToken) ? accessToken : EncryptUtility.DecryptString(accessToken, "{B499BE38-8658-408d-80C7-40F1B483B954}");
            });

            handlers.Add("FACEBOOK_ID", delegate()
            {
                AlbumId = reader.ReadElementString();
            });

            handlers.Add("FOLDER", delegate()
            {
                Folder = reader.ReadElementString();
            });

            SerializationUtility.ParseTree(reader, handlers, "FacebookAction");
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // A null writer writes nothing instead of throwing.
            if (writer == null)
            {
                return;
            }

            // The element names must match ReadXml's handler keys; the order they are written in
            // does not matter to ReadXml.
            writer.WriteElementString("PROFILE", "Facebook");
            writer.WriteElementString("NAME", Name);
            writer.WriteElementString("ID", Id.ToString("B"));
            EncryptUtility.WriteEncodeTextToXml(writer, "ACCESS_TOKEN", AccessToken, "{B499BE38-8658-408d-80C7-40F1B483B954}");
            writer.WriteElementString("FACEBOOK_FOLDER", AlbumName);
            writer.WriteElementString("FACEBOOK_ID", AlbumId);
            // A null Folder or Name is written as an empty element and reads back as an empty
            // string, not null.
            writer.WriteElementString("FOLDER", Folder);
        }
        #endregion

        /// <summary>
        /// Clears only the token, so the next DoAction fails CanLogin and shows the sign-in dialog.
        /// </summary>
        public void Logout()
        {
            AccessToken = string.Empty;
        }

        public string AlbumName
        {
            get { return m_albumName; }
            set { m_albumName = value; }
        }
        /// <summary>
        /// Loaded from FACEBOOK_ID, then possibly replaced or emptied by PrepareAlbum.
        /// CreateUploadRequest uses it to choose the upload address.
        /// </summary>
        public string AlbumId
        {
            get { return m_albumId; }
            set { m_albumId = value; }
        }
    }
}
