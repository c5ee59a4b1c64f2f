using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace GetClips.Tests
{
    // Base dei test che parlano con il DVR stand-in su una porta libera di 127.0.0.1
    public abstract class DvrTest
    {
        protected const string USER = "admin";
        protected const string PASSWORD = "secret";

        protected string mClips;
        protected Settings mSettings;
        protected string mCard;
        protected Dvr.Server mDvr;

        [SetUp]
        public void StartDvr()
        {
            // Both folders get random names under the temp path, so tests never share files. Only
            // the card is created here.
            mCard = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            mClips = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Tre giorni in due pagine; 20261130/08 ha tre file in due pagine, uno vuoto; 20261130/10 nessuno
            Clip("Video/20261130/08/a.avi", 3);
            Clip("Video/20261130/08/b.avi", 4);
            Clip("Video/20261130/08/z.avi", 0);
            Clip("Video/20261130/09/c.avi", 5);
            // Hour 10 exists but holds no file, so it counts as an hour folder of its day while
            // having no clips.
            Directory.CreateDirectory(Path.Combine(mCard, "Video/20261130/10"));
            Clip("Video/20261201/08/d.avi", 6);
            Clip("Video/20261202/08/e.avi", 7);
            // Pictures sit under their own top-level type folder, apart from Video, as one 8-byte
            // file.
            Clip("Picture/20261130/08/p.jpg", 8);

            // Binding to port 0 lets the OS pick an unused port. The listener is stopped at once
            // so HttpListener can take the same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            // A page size of 2 is what makes the layout above span pages: three entries give (3 +
            // 2 - 1) / 2 = 2 pages.
            mDvr = new Dvr.Server(mCard, port, USER, PASSWORD, 2);
            mDvr.Start();

            mSettings = new Settings();
            mSettings.Config.Host = "127.0.0.1";
            mSettings.Config.PortWeb = port;
            mSettings.Config.Username = USER;
            mSettings.Config.Password = PASSWORD;
            mSettings.Config.TypeVid = true;
            mSettings.Config.Path = mClips;
            // Program holds this same object, so tests that later change mSettings.Config change
            // what Program.Settings returns.
            UseSettings(mSettings);

            // I messaggi del BackgroundWorker arrivano sul thread della UI, come in FormMain
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        [TearDown]
        public void StopDvr()
        {
            mDvr.Stop();
            Directory.Delete(mCard, true);
            // The clips folder exists only if a test or the code under test created it, so it is
            // checked before deleting.
            if (Directory.Exists(mClips))
            {
                Directory.Delete(mClips, true);
            }
        }

        // Program.Settings è impostato solo da Main
        public static void UseSettings(Settings settings)
        {
            // The type and the private static field are looked up by name, and SetValue takes null
            // because the field is static. If either name changes, GetField gives null and
            // SetValue throws.
            typeof(FormMain).Assembly.GetType("GetClips.Program")
                .GetField("mSettings", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, settings);
        }

        // Elabora i messaggi della UI finché la condizione è vera o passano 10 secondi
        public static void WaitFor(Func<bool> condition)
        {
            // On timeout it returns without failing, so the assertions that follow report the
            // missing result.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Direct children are searched first, then each child's subtree in order. Null comes back
        /// when no control of type T exists.
        /// </summary>
        public static T Find<T>(Control parent) where T : Control
        {
            return parent.Controls.OfType<T>().FirstOrDefault()
                ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found != null);
        }

        protected void Clip(string path, int size)
        {
            string file = Path.Combine(mCard, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file holds size zero bytes, so only its length matters to the tests.
            File.WriteAllBytes(file, new byte[size]);
        }
    }
}
