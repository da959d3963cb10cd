/*
 * Keeps integer settings in an XML document held in memory and mirrored to Settings.xml in the
 * user's isolated storage for the application. The constructor loads that file, or first builds
 * and saves a root element with five defaults, so the file and root exist before Store or Retrieve
 * runs. Store edits the document and then rewrites the file, while Retrieve reads only the
 * in-memory copy.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;

namespace Zaggit
{
    public class Settings : System.IDisposable
    {
        readonly XmlDocument _Settings;
        readonly IsolatedStorageFile _Store;

        /// <summary>
        /// Looks for the first element with this tag name anywhere in the document and appends a
        /// new child under the root only when none exists, so Store("Port", 8000) on the defaults
        /// changes the existing Port text to "8000".
        /// </summary>
        public void Store(string key, int value)
        {
            using (var nodes = _Settings.GetElementsByTagName(key))
            {
                if (nodes.Count == 0)
                {
                    var element = _Settings.CreateElement(key);
                    element.InnerText = value.ToString();
                    _Settings.DocumentElement.AppendChild(element);
                }
                else
                {
                    var node = nodes[0];
                    node.InnerText = value.ToString();
                }
                // The file is deleted, recreated and given the full document, so each call
                // rewrites every setting, not only the one changed.
                _Store.DeleteFile("Settings.xml");
                IsolatedStorageFileStream fs = _Store.CreateFile("Settings.xml");
                _Settings.Save(fs);
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Returns 0 both when the key is absent and when its text is not an int, such as "abc", so
        /// callers cannot tell either case from a stored 0.
        /// </summary>
        public int Retrieve(string key)
        {
            using (var nodes = _Settings.GetElementsByTagName(key))
            {
                if (nodes.Count == 0)
                    return 0;
                int result = 0;
                if (int.TryParse(nodes[0].InnerText, out result))
                    return result;
                else
                    return 0;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the store; the finalizer passes false and
        /// touches nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_Store != null)
                    _Store.Dispose();
            }
        }

        ~Settings()
        {
            Dispose(false);
        }

        public Settings()
        {
            
            _Store = IsolatedStorageFile.GetUserStoreForApplication();
            _Settings = new XmlDocument();
            if (_Store.FileExists("Settings.xml"))
            {
                // The stream is closed right after loading so no handle stays open on the file
                // that a later Store deletes and recreates.
                var fs = _Store.OpenFile("Settings.xml", FileMode.Open, FileAccess.ReadWrite);
                _Settings.Load(fs);
                fs.Close();
                fs.Dispose();
            }
            else
            {
                
                // First-run defaults are Port 9999, BeepOnMessage 1 and colour values 1, 2 and 6,
                // all stored as text that Retrieve parses as ints.
                var root = _Settings.CreateElement("root");
                var port = _Settings.CreateElement("Port");
                port.InnerText = "9999";
                root.AppendChild(port);
                var beepOnMessage = _Settings.CreateElement("BeepOnMessage");
                beepOnMessage.InnerText = "1";
                root.AppendChild(beepOnMessage);
                var EditMessageColour = _Settings.CreateElement("EditMessageColour");
                EditMessageColour.InnerText = "1";
                
                root.AppendChild(EditMessageColour);
                var ReceivedMessageColour = _Settings.CreateElement("ReceivedMessageColour");
                ReceivedMessageColour.InnerText = "2";
                root.AppendChild(ReceivedMessageColour);
                var PrivateMessageColour = _Settings.CreateElement("PrivateMessageColour");
                PrivateMessageColour.InnerText = "6";
                root.AppendChild(PrivateMessageColour);
                _Settings.AppendChild(root);
                var fs = _Store.CreateFile("Settings.xml");
                _Settings.Save(fs);
                fs.Close();
                fs.Dispose();
            }

        }
    }
}
