/*
 * Signs a user in over HTTP or HTTPS and prepares the app to start. LoginAsync posts a serialized
 * Request to the server's Login address and reads the reply as a Token. It refuses a server older
 * than this assembly and unpacks the app once per version. It then saves the user's choices and
 * returns everything as StartupInfoData. The nested contracts share one pair of private helpers
 * that convert them to XML strings and back with DataContractSerializer. Settings is reloaded only
 * after a reset deletes the file, and is saved only after the whole sign-in has succeeded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using PDXpert.Properties;

namespace PDXpert.Client
{
    /// <summary>
    /// Signs in at the server, which answers with a token naming the client app it hands out; that
    /// app is unpacked under baseDir\Apps\version, where Program loads it from.
    /// </summary>
    public class LoginService
    {
        /// <summary>
        /// Read by the constructor and by a reset, written after each successful sign-in, and
        /// handed on unchanged in StartupInfoData.
        /// </summary>
        private readonly string settingsFile;
        private readonly string baseDir;

        public LoginService(string settingsFile, string baseDir)
        {
            this.settingsFile = settingsFile;
            this.baseDir = baseDir;
            Settings = PDXpertClientSettings.Load(settingsFile);
        }

        public PDXpertClientSettings Settings { get; private set; }

        [DataContract]
        public class Request
        {
            [DataMember]
            public string UserName { get; set; }

            [DataMember]
            public string Password { get; set; }

            [DataMember]
            public string ServerName { get; set; }

            [DataMember]
            public bool Encrypt { get; set; }

            [DataMember]
            public string ClientVersion { get; set; }

            public string Serialize() => LoginService.Serialize(this);
        }

        /// <summary>
        /// The server's answer: the session it grants and the client app it hands out.
        /// </summary>
        [DataContract]
        public class Token
        {
            [DataMember]
            public string Value { get; set; }

            [DataMember]
            public string Version { get; set; }

            [DataMember]
            public string EntryAssemblyName { get; set; }

            [DataMember]
            public string EntryTypeFullName { get; set; }

            [DataMember]
            public string EntryMethod { get; set; }

            [DataMember]
            public string ReentryMethod { get; set; }

            public string Serialize() => LoginService.Serialize(this);

            public static Token Deserialize(string xml) => LoginService.Deserialize<Token>(xml);
        }

        /// <summary>
        /// Crosses into the client's AppDomain as its string form only.
        /// </summary>
        [DataContract]
        public class StartupInfoData
        {
            [DataMember]
            public Request Request { get; set; }

            [DataMember]
            public Token Token { get; set; }

            [DataMember]
            public string SettingsFile { get; set; }

            [DataMember]
            public bool IsNewVersion { get; set; }

            public string Serialize() => LoginService.Serialize(this);

            public static StartupInfoData Deserialize(string xml) => LoginService.Deserialize<StartupInfoData>(xml);
        }

        /// <summary>
        /// The inner using must end before writer.ToString(), because disposing the XmlWriter
        /// flushes what it still buffers; reading the StringWriter earlier could give truncated
        /// XML.
        /// </summary>
        private static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(xmlWriter, value);
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// Throws if the root element or namespace doesn't match T's data contract, so each type
        /// reads back only XML shaped as its own Serialize output.
        /// </summary>
        private static T Deserialize<T>(string xml)
        {
            using (var xmlReader = XmlReader.Create(new StringReader(xml)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(xmlReader);
            }
        }

        /// <summary>
        /// A 503 answer throws TemporaryFailureException with the server's Retry-After seconds; any
        /// other HTTP error throws the server's own text, and no answer at all throws
        /// LoginForm_ServerNotResponding.
        /// </summary>
        public async Task<StartupInfoData> LoginAsync(string userName, string password, bool resetSettings, string server, bool encrypt)
        {
            // The reset comes before any network call, so the defaults stay in place even if the
            // sign-in then fails; File.Delete doesn't throw for a missing file.
            if (resetSettings)
            {
                File.Delete(settingsFile);
                Settings = PDXpertClientSettings.Load(settingsFile);
            }

            var clientVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var address = (encrypt ? "https" : "http") + "://" + server + "/";
            var request = new Request
            {
                UserName = userName, Password = password, ServerName = server, Encrypt = encrypt,
                ClientVersion = clientVersion.ToString()
            };
            Token token;
            bool isNewVersion;

            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    // UploadString sends the body as a POST; an error status surfaces as a
                    // WebException carrying the response, handled below.
                    token = Token.Deserialize(await client.UploadStringTaskAsync(address + "Login", request.Serialize()));

                    var version = new Version(token.Version);
                    if (version < clientVersion)
                        throw new Exception(string.Format(Resources.VersionMismatch_OldServer, token.Version, clientVersion));
                    // A newer app runs in an AppDomain of its own, the same version in this one.
                    isNewVersion = version > clientVersion;

                    // This static is shared with Program and is set for every accepted token,
                    // whether or not a download follows.
                    Program.BinPath = Path.Combine(baseDir, "Apps", token.Version);
                    // Only the folder's existence is checked, so a version already unpacked is not
                    // downloaded again.
                    if (!Directory.Exists(Program.BinPath))
                    {
                        using (var zip = new ZipArchive(new MemoryStream(await client.DownloadDataTaskAsync(address + "App"))))
                        {
                            zip.ExtractToDirectory(Program.BinPath);
                        }
                    }
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response)
                {
                    string body;
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        body = reader.ReadToEnd();
                    }
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        throw new TemporaryFailureException(body, ex, int.Parse(response.Headers[HttpResponseHeader.RetryAfter] ?? "60"));
                    throw new Exception(body);
                }
                catch (WebException ex)
                {
                    // Reached when no HTTP response came back at all, such as on a refused
                    // connection.
                    throw new Exception(Resources.LoginForm_ServerNotResponding, ex);
                }
            }

            // Reached only when the try block completed, so a rejected login, a refused version or
            // a failed download leaves the settings file untouched, apart from a reset's delete.
            Settings.UserName = userName;
            Settings.ServerName = server;
            Settings.Encrypt = encrypt;
            await Settings.SaveAsync(settingsFile);

            return new StartupInfoData
            {
                Request = request, Token = token, SettingsFile = settingsFile, IsNewVersion = isNewVersion
            };
        }
    }
}
