/*
 * Keeps a terminal transaction counter in a DualConnector.xml file under a directory set by Init,
 * exposed through one lazily loaded instance per process. Instance loads the file on first access;
 * if opening or deserializing fails, it starts from zero and writes a new file.
 * GetNextTransactionId increments the counter, saves it and returns it. Both use one static lock,
 * so creating the instance and taking ids are serialized within the process. Init must run before
 * Instance is first read, because the file path is built from the stored directory.
 */
namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents plugin config.
    /// </summary>
    [XmlRoot("Data")]
    public class DualConnectorData
    {
        #region Properties

        /// <summary>
        /// Id последней транзакции.
        /// </summary>
        [XmlElement]
        public int LastTransactionId { get; set; }

        #endregion

        #region Plugin Methods

        /// <summary>
        /// Получить следующий Id транзакции.
        /// </summary>
        /// <returns>Id транзкации.</returns>
        public int GetNextTransactionId()
        {
            // The returned id is the value after the increment: a stored 41 is saved as 42 and 42
            // is returned, and a fresh file yields 1 first. Save only logs its errors, so the id
            // is still returned and the counter still advances in memory even when the file was
            // not written.
            int id;

            lock (SyncObj)
            {
                id = this.LastTransactionId;
                this.LastTransactionId = id + 1;
                this.Save();
                id = this.LastTransactionId;
            }

            return id;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Инициализация настроек плагина.
        /// </summary>
        /// <param name="dir">Каталог.</param>
        public static void Init(string dir)
        {
            directory = dir;
        }

        #endregion

        #region Private Methods

        private const string FileName = "DualConnector.xml";

        private static DualConnectorData instance;
        private static string directory;
        private static readonly object SyncObj = new object();

        /// <summary>
        /// Создаёт экземпляр класса <see cref="DualConnectorData"/>.
        /// </summary>
        protected DualConnectorData()
        {
            this.LastTransactionId = 0;
        }

        private static string GetConfigPath()
        {
            return Path.Combine(directory, FileName);
        }

        /// <summary>
        /// Получить экземпляр настроек плагина.
        /// </summary>
        public static DualConnectorData Instance
        {
            get
            {
                lock (SyncObj)
                {
                    // The loaded object is cached, so a later Init does not reload it. Save builds
                    // the path again on every call, though, so a changed directory redirects later
                    // writes.
                    return instance ?? (instance = Load(directory));
                }
            }
        }

        private static DualConnectorData Load(string dir)
        {
            var configFile = GetConfigPath();
            PluginContext.Log.InfoFormat("Loading Dual Connector data from {0}", configFile);
            try
            {
                using (var stream = new FileStream(configFile, FileMode.Open))
                using (var reader = new StreamReader(stream))
                {
                    return (DualConnectorData)new XmlSerializer(typeof(DualConnectorData)).Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                // A missing file on the first run also ends up here, so the default counter of
                // zero is used and saved below.
                PluginContext.Log.Error("Failed to load plugin config; using default settings.", e);
            }

            var result = new DualConnectorData();
            result.Save();
            return result;
        }

        /// <summary>
        /// Метод сохранения настроек.
        /// </summary>
        private void Save()
        {
            try
            {
                // FileMode.Create truncates an existing file, so the whole object is rewritten on
                // each save rather than appended.
                using (Stream stream = new FileStream(GetConfigPath(), FileMode.Create))
                {
                    var serializer = new XmlSerializer(typeof(DualConnectorData));
                    serializer.Serialize(stream, this);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to save plugin config.", e);
            }
        }

        #endregion
    }
}
