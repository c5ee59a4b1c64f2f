/*
 * Starts the application: loads the settings, switches the UI culture when a non-default language
 * is set, and sets up libcurl globally. It then runs the main form until it closes and releases
 * libcurl afterwards. Any exception that reaches Main is shown in a message box.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using SeasideResearch.LibCurlNet;

namespace GetClips {
	static class Program {
		public const String APP_NAME = "Get Clips";
		public const String SCHEME = "http://";

		//
		// Static attributes
		//

		private static Settings mSettings;

		//
		// Static properties
		//

		public static Settings Settings {
			get {
				return mSettings;
			}
		}

		//
		// Application entry
		//

		[STAThread]
		static void Main() {
			try {
				// Load settings
				mSettings = new Settings();
				// Index 0 maps to an empty culture name, so only a higher index changes the
				// culture.
				if(mSettings.Config.Language > 0) Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.LANGUAGES[mSettings.Config.Language]);
				
				// LibCurlNet initialization
				Curl.GlobalInit((int) CURLinitFlag.CURL_GLOBAL_ALL);

				// Run main form
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new FormMain());
				
				// LibCurlNet release
				Curl.GlobalCleanup();
			} catch(Exception e) {
				MessageBox.Show(e.ToString(), APP_NAME);
			} // try-catch
		}
	}
}
