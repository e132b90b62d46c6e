/*
 * Loads the settings file once, on the first construction, into a static table that every instance
 * shares under a lock on the type. Reads fall back to each property's default, and the writable
 * properties store the value's text and rewrite the whole file. Typed properties parse the text on
 * each read, so a malformed entry throws from its getter rather than at load.
 */
using System;
using System.Collections;
using System.IO;
using Valvinex.Imaging;

namespace Valvinex
{
	/// <summary>
	/// The user's settings, kept as Key=Value lines in UserSettings.txt under the application
	/// data folder. Every instance sees the same values; a value that was never stored has its
	/// default.
	/// </summary>
	public class UserSettings
	{
		private static Hashtable values;
		private static string fileName = Path.Combine(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valvinex"), "UserSettings.txt");
		private static string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

		public UserSettings()
		{
			lock(typeof(UserSettings))
			{
				if(values == null)
				{
					values = new Hashtable();
					// Each line splits at its first '=', so "ImageDir=C:\a=b" stores key ImageDir
					// with value C:\a=b. Lines with no '=', or starting with one, are skipped, and
					// a repeated key keeps its last value.
					if(File.Exists(fileName))
						foreach(string line in File.ReadAllLines(fileName))
							if(line.IndexOf('=') > 0)
								values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
				}
			}
		}

		private string Get(string key, string def)
		{
			lock(typeof(UserSettings))
				return values.ContainsKey(key) ? (string)values[key] : def;
		}

		private void Set(string key, object value)
		{
			lock(typeof(UserSettings))
			{
				values[key] = value.ToString();
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				// The file is overwritten with every entry in the table's own order, so keys read
				// at load but never set here are written back too.
				using(StreamWriter sw = new StreamWriter(fileName))
					foreach(DictionaryEntry de in values)
						sw.WriteLine(de.Key + "=" + de.Value);
			}
		}

		public string ImageDir
		{
			get{return Get("ImageDir", Path.Combine(home, "Valvinex"));}
		}

		public string DarkDir
		{
			// The default follows ImageDir, so storing only ImageDir also moves the dark folder.
			get{return Get("DarkDir", Path.Combine(ImageDir, "Darks"));}
		}

		public int FocalLeng
		{
			get{return int.Parse(Get("FocalLeng", "1000"));}
			set{Set("FocalLeng", value);}
		}

		public int Com
		{
			get{return int.Parse(Get("Com", "1"));}
			set{Set("Com", value);}
		}

		public string ObserverName
		{
			get{return Get("ObserverName", Environment.UserName);}
		}

		public int TelescopeSize
		{
			get{return int.Parse(Get("TelescopeSize", "0"));}
		}

		public string TelescopeModel
		{
			get{return Get("TelescopeModel", "");}
		}

		public double TempFeh
		{
			// Invariant culture means the stored value must use '.' as its decimal point, whatever
			// the machine's locale.
			get{return double.Parse(Get("TempFeh", "0"), System.Globalization.CultureInfo.InvariantCulture);}
		}

		public string FilterName
		{
			get{return Get("FilterName", "");}
		}

		public string ObjectName
		{
			get{return Get("ObjectName", "");}
			set{Set("ObjectName", value);}
		}

		public string UserSetup
		{
			get{return Get("UserSetup", "");}
		}

		public ValvinexImage.FileType FileType
		{
			get{return (ValvinexImage.FileType)Enum.Parse(typeof(ValvinexImage.FileType), Get("FileType", "Fits3P"));}
		}
	}
}
