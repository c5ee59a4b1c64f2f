/*
 * Tests DialogSettings and Settings against the exe configuration file that ConfigurationManager
 * opens. Values saved from the dialog must be read back by a new Settings. A password that is not
 * base64 must read as the default. No DVR runs here.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace GetClips.Tests
{
    [TestFixture]
    public class SettingsTest
    {
        [Test]
        public void SaveStoresEditedFieldsThatANewSettingsReadsBack()
        {
            DvrTest.UseSettings(new Settings());
            using (DialogSettings dialog = new DialogSettings())
            {
                dialog.Show();
                // The three text boxes are taken by their order among the first control's
                // children: host, user, then password.
                TextBox[] texts = dialog.Controls[0].Controls.OfType<TextBox>().ToArray();
                texts[0].Text = "127.0.0.1";
                texts[1].Text = "operatore";
                texts[2].Text = "segreta";
                // Choosing "Immagini" is expected to read back as TypeVid false.
                DvrTest.Find<ComboBox>(dialog).SelectedItem = "Immagini";
                DvrTest.Find<NumericUpDown>(dialog).Value = 8080;
                ((Button) dialog.Controls.Find("BTN_SAVE", true)[0]).PerformClick();
            }

            Settings.Data saved = new Settings().Config;
            Assert.AreEqual(new object[] { "127.0.0.1", "operatore", "segreta", false, 8080 },
                new object[] { saved.Host, saved.Username, saved.Password, saved.TypeVid, saved.PortWeb });
            // The stored password is checked in its encoded form as written to the config file,
            // not as typed.
            StringAssert.Contains("password=\"c2VncmV0YQ==\"", File.ReadAllText(ConfigFile()));
        }

        [Test]
        public void PasswordThatIsNotBase64ReadsAsDefault()
        {
            // The object is built only for its effect on the config file, which the next lines
            // read as plain text.
            new Settings();
            string file = ConfigFile();
            string text = File.ReadAllText(file);
            // 10 is the length of password=" so start points at the first character of the value.
            // The value is replaced up to its closing quote.
            int start = text.IndexOf("password=\"") + 10;
            File.WriteAllText(file, text.Substring(0, start) + "non base64!" + text.Substring(text.IndexOf('"', start)));

            Assert.AreEqual(Settings.DEFAULT_PASSWORD, new Settings().Config.Password);
        }

        private static string ConfigFile()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        }
    }
}
