/*
 * Keeps the program options in a custom Settings section of the executable's configuration file.
 * The constructor opens that file and reads the section, or on first run adds a section holding
 * every default and writes the file at once. Callers read and change values through Config, and
 * changes stay in memory until Save writes the whole file.
 */
using System;
using System.Configuration;
using System.Text;

namespace GetClips {
	public class Settings {
		public const int DEFAULT_LANGUAGE = 0;
		public const String DEFAULT_HOST = "192.168.1.168";
		public const String DEFAULT_USERNAME = "admin";
		public const String DEFAULT_PASSWORD = "PASSWORD_PLACEHOLDER";
		public const bool DEFAULT_TYPE_VID = true;
		public const int DEFAULT_PORT_WEB = 80;
		public const String DEFAULT_PATH = null;
		public static String[] LANGUAGES = { "", "en" };
		public static String[] LANGUAGE_NAMES = { "Italiano", "English" };

		private const String SETTINGS = "Settings";

		private Configuration mSettings;
		private Data mData;

		/// <summary>
		/// ForceSave makes the new section get written even though every value still equals its
		/// default, and Full mode writes all of its properties.
		/// </summary>
		public Settings() {
			// Open application settings
			mSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

			// Find section
			if(mSettings.Sections[SETTINGS] == null) {

				// Create default settings
				mData = new Data();

				// Add section
				mSettings.Sections.Add(SETTINGS, mData);

				// Force save setting
				mData.SectionInformation.ForceSave = true;

				// Save section to config file
				mSettings.Save(ConfigurationSaveMode.Full);
			} else {

				// Get section
				mData = (Data) mSettings.Sections[SETTINGS];
			} // if
		}

		//
		// Instance properties
		//

		public Data Config {
			// Returns the live section object, so setting its properties edits the loaded
			// configuration that Save later writes.
			get {
				return mData;
			}
		}

		//
		// Instance methods
		//

		public void Save() {
			// Save all changes from memory to the configuration file
			mSettings.Save(ConfigurationSaveMode.Full);
		}

		//
		// Configuration data subclass
		//

		public sealed class Data : ConfigurationSection {

			/// <summary>
			/// The range 0..1 must stay in step with the LANGUAGES and LANGUAGE_NAMES arrays, which
			/// hold two entries.
			/// </summary>
			[ ConfigurationProperty("language", DefaultValue = DEFAULT_LANGUAGE) ]
			[ IntegerValidator(MinValue = 0, MaxValue = 1)]
			public int Language {
				get {
					return (int) this["language"];
				}
				set {
					this["language"] = value;
				}
			}

			[ ConfigurationProperty("host", DefaultValue = DEFAULT_HOST) ]
			[ StringValidator(MinLength = 1, MaxLength = 255) ]
			public String Host {
				get { 
					return (String) this["host"];
				}
				set { 
					this["host"] = value;
				}
			}

			[ ConfigurationProperty("username", DefaultValue = DEFAULT_USERNAME) ]
			[ StringValidator(MinLength = 0, MaxLength = 50) ]
			public String Username {
				get { 
					return (String) this["username"];
				}
				set { 
					this["username"] = value;
				}
			}

			/// <summary>
			/// The stored text is the Base64 form of the password's ASCII bytes: setting "ab"
			/// stores bytes 97 and 98 as "YWI=", and reading decodes it back. Stored text that is
			/// not valid Base64 reads as DEFAULT_PASSWORD. The length validator checks the stored
			/// Base64 text.
			/// </summary>
			[ ConfigurationProperty("password", DefaultValue = DEFAULT_PASSWORD) ]
			[ StringValidator(MinLength = 1, MaxLength = 50) ]
			public String Password {
				get {
					try {
						byte[] bytes = Convert.FromBase64String((String) this["password"]);
						ASCIIEncoding encoding = new ASCIIEncoding();
						return encoding.GetString(bytes);
					} catch(Exception) {
						return DEFAULT_PASSWORD;
					} // try-catch
				}
				set {
					// ASCIIEncoding replaces any non-ASCII character with a question mark, so such
					// characters do not survive a round trip.
					ASCIIEncoding encoding = new ASCIIEncoding();
					byte[] chars = encoding.GetBytes(value);
					this["password"] = Convert.ToBase64String(chars);
				}
			}

			[ ConfigurationProperty("type_vid", DefaultValue = DEFAULT_TYPE_VID) ]
			public bool TypeVid {
				get {
					return (bool) this["type_vid"];
				}
				set {
					this["type_vid"] = value;
				}
			}

			/// <summary>
			/// Validated to the range 1 to 65535.
			/// </summary>
			[ ConfigurationProperty("port_web", DefaultValue = DEFAULT_PORT_WEB) ]
			[ IntegerValidator(MinValue = 1, MaxValue = 65535) ]
			public int PortWeb {
				get {
					return (int) this["port_web"];
				}
				set {
					this["port_web"] = value;
				}
			}

			/// <summary>
			/// Defaults to null and may be empty.
			/// </summary>
			[ ConfigurationProperty("path", DefaultValue = DEFAULT_PATH) ]
			[ StringValidator(MinLength = 0, MaxLength = 255) ]
			public String Path {
				get {
					return (String) this["path"];
				}
				set {
					this["path"] = value;
				}
			}
		}
	}
}
