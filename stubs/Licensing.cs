// Stand-in for the outside Infralution.Licensing library, written from its callers in Ftp.cs.
// The provider always refuses: no licence key exists or can be made. The evaluation monitor
// counts the days since the first use that it recorded.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Infralution.Licensing
{
	/// <summary>Licence provider that keeps its parameters and grants no licence.</summary>
	public class EncryptedLicenseProvider : LicenseProvider
	{
		private static string parameters;

		/// <summary>Keeps the licence parameters; they are neither decoded nor checked.</summary>
		public static void SetParameters(string licenseParameters)
		{
			parameters = licenseParameters;
		}

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			return null;
		}
	}

	/// <summary>
	/// Records the first day of use for an id under the user's local application data folder
	/// and counts the days from it; the first day is day 1.
	/// </summary>
	public class EvaluationMonitor
	{
		private const string DateFormat = "yyyy-MM-dd";
		private readonly int daysInUse;
		private readonly bool invalid;

		public EvaluationMonitor(string id)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Infralution.Licensing");
			string file = Path.Combine(folder, id);
			if (!File.Exists(file))
			{
				Directory.CreateDirectory(folder);
				File.WriteAllText(file, DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture));
			}
			DateTime firstDay;
			invalid = !DateTime.TryParseExact(File.ReadAllText(file).Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out firstDay)
				|| firstDay > DateTime.Today;
			if (!invalid) daysInUse = (DateTime.Today - firstDay).Days + 1;
		}

		public int DaysInUse { get { return daysInUse; } }

		/// <summary>True when the record can't be read or lies after today.</summary>
		public bool Invalid { get { return invalid; } }
	}

	/// <summary>Stands in for the key-entry dialog: no key can be entered, so it gives no licence.</summary>
	public class EvaluationLicenseInstallForm
	{
		public License ShowDialog(EvaluationMonitor monitor, string productName, string url, Type licensedType)
		{
			return null;
		}
	}
}
