// Stand-in for Xamarin's Java.Lang, Java.Util and Java.IO bindings: no Java VM here, objects are plain .NET objects.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public IntPtr Handle { get { return IntPtr.Zero; } }

		public virtual void Dispose()
		{
		}

		public override string ToString()
		{
			return base.ToString();
		}

		public static implicit operator Object(string value)
		{
			return value == null ? null : new String(value);
		}

		public static implicit operator Object(int value)
		{
			return new Integer(value);
		}

		public static implicit operator Object(double value)
		{
			return new Double(value);
		}
	}

	public class Double : Object
	{
		public double Value;

		public Double(double value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	public class Boolean : Object
	{
		public bool Value;

		public Boolean(bool value)
		{
			Value = value;
		}

		public static implicit operator bool(Boolean value)
		{
			return value?.Value ?? false;
		}
	}

	public class Integer : Object
	{
		public int Value;

		public Integer(int value)
		{
			Value = value;
		}

		public int IntValue()
		{
			return Value;
		}

		public static implicit operator int(Integer value)
		{
			return value?.Value ?? 0;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public class String : Object
	{
		readonly string value;

		public String(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}
}

namespace Java.Util
{
	public class Date : Java.Lang.Object
	{
		public DateTime Value;

		// Java's deprecated constructor: year from 1900, month from 0.
		public Date(int year, int month, int date, int hrs, int min)
		{
			// Unlike Java's lenient Date, which would roll month 12 into the next year, an
			// out-of-range part throws here.
			Value = new DateTime(year + 1900, month + 1, date, hrs, min, 0, DateTimeKind.Local);
		}

		public long Time
		{
			get { return new DateTimeOffset(Value).ToUnixTimeMilliseconds(); }
		}
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public string AbsolutePath { get; private set; }

		public File(string path)
		{
			AbsolutePath = path;
		}

		public File(File dir, string name)
		{
			AbsolutePath = System.IO.Path.Combine(dir.AbsolutePath, name);
		}

		public string Path { get { return AbsolutePath; } }
		public string Name { get { return System.IO.Path.GetFileName(AbsolutePath); } }

		public bool Exists()
		{
			return System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
		}

		public bool Delete()
		{
			if (!System.IO.File.Exists(AbsolutePath))
				return false;
			System.IO.File.Delete(AbsolutePath);
			return true;
		}

		public static File CreateTempFile(string prefix, string suffix, File directory)
		{
			string dir = directory?.AbsolutePath ?? System.IO.Path.GetTempPath();
			System.IO.Directory.CreateDirectory(dir);
			// The name has no random part, so each call with the same prefix and suffix empties
			// and reuses one file. Java makes a new unique file each time.
			string path = System.IO.Path.Combine(dir, prefix + suffix);
			System.IO.File.WriteAllBytes(path, new byte[0]);
			return new File(path);
		}

		public override string ToString()
		{
			return AbsolutePath;
		}
	}
}
