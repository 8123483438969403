using System.Globalization;
using System.Linq;

namespace MelnoTec.Common
{
	/// <summary>
	/// A version Major.Minor.Patch.Build, compared by value.
	/// </summary>
	public class CKVersion
	{
		public CKVersion(int major, int minor, int patch, int build)
		{
			Major = major;
			Minor = minor;
			Patch = patch;
			Build = build;
		}

		/// <summary>
		/// Parses "1.2" up to "1.2.3.4"; missing parts are 0. Parts that are no number throw a FormatException.
		/// </summary>
		public CKVersion(string version)
		{
			int[] parts = version.Split('.').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).Concat(new int[4]).ToArray();
			Major = parts[0];
			Minor = parts[1];
			Patch = parts[2];
			Build = parts[3];
		}

		public CKVersion(CKVersion other)
			: this(other.Major, other.Minor, other.Patch, other.Build)
		{
		}

		/// <summary>
		/// A new 0.0.0.0 on each call, so changing it changes no other caller's value.
		/// </summary>
		public static CKVersion Zero
		{
			get { return new CKVersion(0, 0, 0, 0); }
		}

		public int Major { get; set; }

		public int Minor { get; set; }

		public int Patch { get; set; }

		public int Build { get; set; }

		public override string ToString()
		{
			return ToString(1, 4);
		}

		/// <summary>
		/// count parts starting at part start (1 = Major, 4 = Build).
		/// </summary>
		public string ToString(int start, int count)
		{
			return string.Join(".", new[] { Major, Minor, Patch, Build }.Skip(start - 1).Take(count));
		}

		public override bool Equals(object obj)
		{
			CKVersion other = obj as CKVersion;
			return other != null && Major == other.Major && Minor == other.Minor && Patch == other.Patch && Build == other.Build;
		}

		public override int GetHashCode()
		{
			return ((Major * 1000 + Minor) * 1000 + Patch) * 1000 + Build;
		}

		public static bool operator ==(CKVersion a, CKVersion b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
		}

		public static bool operator !=(CKVersion a, CKVersion b)
		{
			return !(a == b);
		}
	}
}
