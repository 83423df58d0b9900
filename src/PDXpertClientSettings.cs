/*
 * Holds the client's per-user login and file-location settings and persists them as XML with one
 * shared DataContractSerializer. Load reads a file and rewrites one other contract namespace to
 * the current one before parsing. It always returns an object: for a missing or unreadable file it
 * builds a new one, then fills any null string with a default. SaveAsync writes the object on a
 * pool thread after creating the folder.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using NLog;

namespace PDXpert
{
    [DataContract(Name = "PDXpertClientSettings", Namespace = "http://tempuri.org/PDXpert")]
    public class PDXpertClientSettings : IExtensibleDataObject
    {
        private readonly static Logger log = LogManager.GetCurrentClassLogger();

        private static DataContractSerializer DataContractSerializer = new DataContractSerializer(typeof(PDXpertClientSettings));

        /// <summary>
        /// DataContractSerializer does not run this constructor when deserializing, so these true
        /// defaults apply only to new objects; a bool missing from a file reads as false.
        /// </summary>
        public PDXpertClientSettings()
        {
            AutomaticallySendErrorNotice = true;
            Encrypt = true;
        }

        /// <summary>
        /// Members without Order are written first in alphabetical order, so UserName with Order 2
        /// comes after them.
        /// </summary>
        [DataMember(Name = "UserName", Order = 2)]
        public string UserName { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public bool Encrypt { get; set; }

        [DataMember]
        public string TempFolder { get; set; }

        [DataMember]
        public string Culture { get; set; }

        [DataMember]
        public string ExportPath { get; set; }

        [DataMember]
        public bool AutomaticallySendErrorNotice { get; set; }

        private void Save(string filepath)
        {            
            Directory.CreateDirectory(Path.GetDirectoryName(filepath)); //just in case there is no "PDXpert" folder in Application data

            using (var writer = XmlWriter.Create(filepath))
            {
                DataContractSerializer.WriteObject(writer, this);
            }
        }

        public async Task SaveAsync(string filepath)
        {
            await Task.Factory.StartNew(() => Save(filepath)); //Makes sure not to block UI
        }

        public static PDXpertClientSettings Load(string filePath)
        {
            PDXpertClientSettings result = null;

            try
            {
                var file = new FileInfo(filePath);
                if (file.Exists)
                {
                    using (var reader = file.OpenText())
                    {
                        // Files that use the other namespace would otherwise not match the
                        // contract and would fail to load.
                        string xml = reader.ReadToEnd()
                            .Replace("http://schemas.datacontract.org/2004/07/PDXpert.DataModel", "http://tempuri.org/PDXpert");
                        using (var sr = new StringReader(xml))
                        {
                            using (XmlReader xmlReader = XmlReader.Create(sr))
                            {
                                result = DataContractSerializer.ReadObject(xmlReader) as PDXpertClientSettings;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, ex.Message);
            }
            if (result == null) result = new PDXpertClientSettings();
            result.UpdateDefaultValues();

            return result;
        }

        private void UpdateDefaultValues()
        {
            // Only null is replaced; an empty string read from the file is kept.
            if (ServerName == null) ServerName = "localhost";
            if (UserName == null) UserName = "Admin";            
            if (Culture == null) Culture = "en-US";
            if (TempFolder == null) TempFolder = Path.GetTempPath();
            if (ExportPath == null) ExportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Keeps elements this contract does not know, so they are written back on the next save.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
