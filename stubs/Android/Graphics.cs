// Stand-in for Android.Graphics, Android.Text and the platform's Android.Resource ids: images are kept as their encoded bytes and sizes, nothing is drawn.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;

		public Color(int argb)
		{
			this.argb = argb;
		}

		public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
		public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }
		public static Color Transparent { get { return new Color(0); } }

		public static Color ParseColor(string colorString)
		{
			return new Color(Android.StandIn.AppResources.ParseColor(colorString));
		}

		public int ToArgb()
		{
			return argb;
		}

		public override string ToString()
		{
			return "#" + argb.ToString("X8");
		}
	}

	public enum TypefaceStyle
	{
		Normal = 0,
		Bold = 1,
		Italic = 2
	}

	public class Typeface : Java.Lang.Object
	{
		public static Typeface Default { get; } = new Typeface();
	}

	[Flags]
	public enum PaintFlags
	{
		AntiAlias = 1,
		StrikeThruText = 16
	}

	public class Matrix : Java.Lang.Object
	{
		public float Rotation { get; private set; }

		public bool PostRotate(float degrees)
		{
			Rotation += degrees;
			return true;
		}

		public bool PreRotate(float degrees)
		{
			Rotation += degrees;
			return true;
		}
	}

	/// <summary>
	/// An image as its encoded bytes (PNG or JPEG as the camera or the server gave it) and its
	/// size in pixels; scaling and cropping change the size only.
	/// </summary>
	public class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat
		{
			Jpeg,
			Png
		}

		internal byte[] Data;

		public int Width { get; private set; }
		public int Height { get; private set; }

		internal Bitmap(byte[] data, int width, int height)
		{
			Data = data;
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Only the reported size changes: the bitmap keeps the source's encoded bytes. Android
		/// resamples the pixels into a new bitmap.
		/// </summary>
		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			return new Bitmap(src.Data, dstWidth, dstHeight);
		}

		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
		{
			return new Bitmap(source.Data, width, height);
		}

		/// <summary>
		/// The matrix is used only to swap width and height when the summed rotation is a quarter
		/// turn, for example 90 or 270 degrees. No pixels are turned, cropped or filtered, unlike
		/// Android.
		/// </summary>
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			bool turned = m != null && Math.Abs(m.Rotation % 180) == 90;
			return new Bitmap(source.Data, turned ? height : width, turned ? width : height);
		}

		/// <summary>
		/// The stored bytes are written unchanged, whatever the format and quality. Android
		/// re-encodes the pixels, so a PNG asked for as JPEG stays PNG here.
		/// </summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			stream.Write(Data, 0, Data.Length);
			return true;
		}

		public void Recycle()
		{
		}

		/// <summary>
		/// A grey PNG of the given size: what the stand-in camera takes.
		/// </summary>
		public static byte[] BlankPng(int width, int height)
		{
			var raw = new byte[(width + 1) * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					raw[y * (width + 1) + 1 + x] = 0x80;
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			var header = new MemoryStream();
			WriteInt(header, width);
			WriteInt(header, height);
			header.Write(new byte[] { 8, 0, 0, 0, 0 }, 0, 5);
			WriteChunk(png, "IHDR", header.ToArray());
			var compressed = new MemoryStream();
			using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
				zlib.Write(raw, 0, raw.Length);
			WriteChunk(png, "IDAT", compressed.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void WriteInt(Stream stream, int value)
		{
			stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
		}

		static void WriteChunk(Stream stream, string type, byte[] data)
		{
			WriteInt(stream, data.Length);
			var typeAndData = new byte[4 + data.Length];
			Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
			data.CopyTo(typeAndData, 4);
			stream.Write(typeAndData, 0, typeAndData.Length);
			uint crc = 0xFFFFFFFF;
			foreach (byte b in typeAndData)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			WriteInt(stream, (int)~crc);
		}
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds;
			public int InSampleSize = 1;
			public int OutWidth;
			public int OutHeight;
		}

		/// <summary>
		/// Reads the size from a PNG or JPEG header; null for bytes that are neither, as
		/// Android answers for data it cannot decode.
		/// </summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
		{
			// Offset and length are ignored and the header is read from the start of the array,
			// while Android decodes only the given slice.
			if (!ReadSize(data, out int width, out int height))
				return null;
			// The sample size divides the size as given, whereas Android rounds it down to a power
			// of two.
			int sample = Math.Max(1, opts?.InSampleSize ?? 1);
			if (opts != null)
			{
				opts.OutWidth = width / sample;
				opts.OutHeight = height / sample;
				if (opts.InJustDecodeBounds)
					return null;
			}
			return new Bitmap(data, width / sample, height / sample);
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			return DecodeByteArray(data, offset, length, null);
		}

		static bool ReadSize(byte[] data, out int width, out int height)
		{
			width = height = 0;
			if (data == null || data.Length < 24)
				return false;
			if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
			{
				width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
				height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
				return true;
			}
			if (data[0] == 0xFF && data[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < data.Length)
				{
					if (data[i] != 0xFF)
						return false;
					byte marker = data[i + 1];
					int size = (data[i + 2] << 8) | data[i + 3];
					if (marker >= 0xC0 && marker <= 0xC3)
					{
						height = (data[i + 5] << 8) | data[i + 6];
						width = (data[i + 7] << 8) | data[i + 8];
						return true;
					}
					i += 2 + size;
				}
			}
			return false;
		}
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Android.Graphics.Color color)
		{
		}
	}
}

namespace Android.Text
{
	public interface ICharSequence
	{
	}

	public class TextChangedEventArgs : EventArgs
	{
		public string Text { get; private set; }
		public int Start { get; private set; }
		public int BeforeCount { get; private set; }
		public int AfterCount { get; private set; }

		public TextChangedEventArgs(string text, int start, int before, int after)
		{
			Text = text;
			Start = start;
			BeforeCount = before;
			AfterCount = after;
		}
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
	}

	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		NumberFlagDecimal = 8192,
		TextVariationPassword = 128,
		TextVariationEmailAddress = 32
	}
}

namespace Android.Text.Format
{
	public static class DateFormat
	{
		public static Java.Text.DateFormat GetDateFormat(Android.Content.Context context)
		{
			return new Java.Text.DateFormat();
		}
	}
}

namespace Java.Text
{
	public class DateFormat : Java.Lang.Object
	{
		public string Format(Java.Util.Date date)
		{
			// Always day/month/year, while Android formats by the device's locale.
			return date.Value.ToString("dd/MM/yyyy");
		}
	}
}

namespace Java.Lang
{
	public static class CharSequenceExtensions
	{
		public static Android.Text.ICharSequence AsCharSequence(this String value)
		{
			return new CharSequence(value.ToString());
		}

		class CharSequence : Object, Android.Text.ICharSequence
		{
			readonly string value;

			public CharSequence(string value)
			{
				this.value = value;
			}

			public override string ToString()
			{
				return value;
			}
		}
	}
}

namespace Android
{
	/// <summary>
	/// The platform's own resource ids (android.R).
	/// </summary>
	public static class Resource
	{
		public static class Id
		{
			public const int Home = 0x0102002c;
			public const int Content = 0x01020002;
			public const int DatePicker = 0x01020070;
		}

		public static class String
		{
			public const int Ok = 0x0104000a;
			public const int Cancel = 0x01040000;
		}

		public static class Color
		{
			public const int Black = 0x0106000c;
			public const int Transparent = 0x0106000d;
			public const int White = 0x0106000b;
		}
	}
}

namespace Android.Text.Style
{
	public class ForegroundColorSpan : Java.Lang.Object
	{
		public ForegroundColorSpan(Android.Graphics.Color color)
		{
		}
	}
}

namespace Android.Text.Method
{
	public class PasswordTransformationMethod : Java.Lang.Object
	{
	}
}
