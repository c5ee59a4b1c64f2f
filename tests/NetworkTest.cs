using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace GetClips.Tests
{
    [TestFixture]
    public class NetworkTest : DvrTest
    {
        private List<string> mMessages;
        private Network mNetwork;

        [SetUp]
        public void CreateNetwork()
        {
            mMessages = new List<string>();
            // NUnit runs the base class SetUp first, so the DVR and Program's settings already
            // exist when Network is built.
            mNetwork = new Network(OnNetworkMessage);
        }

        private void OnNetworkMessage(int code, string data)
        {
            lock (mMessages)
            {
                mMessages.Add(code + " " + data);
            }
        }

        private string[] Downloaded()
        {
            return Directory.GetFiles(mClips).Select(file => Path.GetFileName(file) + ":" + new FileInfo(file).Length).OrderBy(name => name).ToArray();
        }

        private void GetClips(params string[] dates)
        {
            // Dates mix whole days, such as "20261130", with single hours written as day_hour,
            // such as "20261201_08".
            mNetwork.BeginGetClips(new ArrayList(dates));
            WaitFor(() => { lock (mMessages) return mMessages.Any(message => message.StartsWith(Network.MSG_GET_CLIPS_DONE + " ")); });
        }

        [Test]
        public void DownloadsFilesWithContentOfTickedDaysAndHours()
        {
            // Un file più lungo rimasto da prima viene sostituito per intero
            Directory.CreateDirectory(mClips);
            // The 10-byte leftover must end up as a.avi:3, which shows the old content is
            // truncated and not kept past the new length.
            File.WriteAllBytes(Path.Combine(mClips, "a.avi"), new byte[10]);
            GetClips("20261130", "20261201_08");

            // z.avi is missing and hour 08 reports 2 of 2, so the empty file is skipped. The
            // unticked day 20261202 and the fileless hour 10 give no file and no message.
            CollectionAssert.AreEqual(new[] { "a.avi:3", "b.avi:4", "c.avi:5", "d.avi:6" }, Downloaded());
            CollectionAssert.AreEqual(new[]
            {
                Network.MSG_GET_CLIPS_UPDATE + " Data 20261130 - Ora 08 - Scaricate 1 di 2 clips",
                Network.MSG_GET_CLIPS_UPDATE + " Data 20261130 - Ora 08 - Scaricate 2 di 2 clips",
                Network.MSG_GET_CLIPS_UPDATE + " Data 20261130 - Ora 09 - Scaricate 1 di 1 clips",
                Network.MSG_GET_CLIPS_UPDATE + " Data 20261201 - Ora 08 - Scaricate 1 di 1 clips",
                Network.MSG_GET_CLIPS_DONE + " "
            }, mMessages);
        }

        [Test]
        public void PicturesComeInsteadOfVideosWhenTypeIsImages()
        {
            mSettings.Config.TypeVid = false;
            GetClips("20261130");

            CollectionAssert.AreEqual(new[] { "p.jpg:8" }, Downloaded());
        }

        [Test]
        public void PagesLargerThanTheBufferAreRead()
        {
            // Un'ora di istantanee, una al secondo, in una sola pagina di oltre 100000 byte
            for (int second = 0; second < 3600; second++)
            {
                // Names run from IMG_20261201_080000.jpg to IMG_20261201_085959.jpg. Each
                // 23-character name yields "name;;;1," of 28 bytes, so the page is 28 × 3600 =
                // 100800 bytes.
                Clip("Picture/20261201/08/IMG_20261201_08" + (second / 60).ToString("D2") + (second % 60).ToString("D2") + ".jpg", 1);
            }
            mDvr.Stop();
            // The server restarts on the same port with 3600 entries per page, so the whole hour
            // comes back as one page.
            mDvr = new Dvr.Server(mCard, mSettings.Config.PortWeb, USER, PASSWORD, 3600);
            mDvr.Start();
            mSettings.Config.TypeVid = false;

            mNetwork.BeginGetClips(new ArrayList(new[] { "20261201_08" }));
            WaitFor(() => { lock (mMessages) return mMessages.Count > 0; });
            // Stopping after the first message keeps the test from downloading all 3600 files. The
            // first message alone proves the full list was read.
            mNetwork.EndGetClips();
            WaitFor(() => { lock (mMessages) return mMessages.Any(message => message.StartsWith(Network.MSG_GET_CLIPS_DONE + " ")); });

            Assert.AreEqual(Network.MSG_GET_CLIPS_UPDATE + " Data 20261201 - Ora 08 - Scaricate 1 di 3600 clips", mMessages[0]);
        }

        [Test]
        public void ErrorsAreReportedWithTheirMessage()
        {
            // A wrong password makes the DVR answer 401. The correct password is restored before
            // the next call.
            mSettings.Config.Password = "wrong";
            mNetwork.GetDates(Network.FIRST_PAGE);
            mSettings.Config.Password = PASSWORD;
            mNetwork.BeginGetClips(new ArrayList(new[] { "20261130" }));
            // Ending right after beginning gives the interrupted message in place of any download.
            mNetwork.EndGetClips();
            WaitFor(() => { lock (mMessages) return mMessages.Count == 2; });
            // With the server stopped there is no HTTP response at all, which gives the connection
            // error rather than an authentication error.
            mDvr.Stop();
            mNetwork.GetDates(Network.FIRST_PAGE);

            CollectionAssert.AreEqual(new[]
            {
                Network.MSG_GET_DATES_DONE + " autenticazione non riuscita, verificare i dati di accesso",
                Network.MSG_GET_CLIPS_DONE + " processo interrotto",
                Network.MSG_GET_DATES_DONE + " connessione non riuscita"
            }, mMessages);
        }
    }
}
