// Stand-in for the java.lang and java.io members that 005 calls: CharSequence, Long, the exception
// classes, and File / FileOutputStream working on this machine's files with Java's path rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Java.Lang
{
	public partial class Object
	{
		/// <summary>
		/// Does nothing here; in Xamarin.Android, Java.Lang.Object's Dispose releases its Java
		/// peer.
		/// </summary>
		protected virtual void Dispose(bool disposing) { }
	}

	public partial interface ICharSequence : IEnumerable<char>
	{
		char CharAt(int index);
		int Length();
		ICharSequence SubSequenceFormatted(int start, int end);
	}

	/// <summary>java.lang.String as a CharSequence.</summary>
	public sealed partial class String : Object, ICharSequence
	{
		readonly string _value;

		public String(string value) { _value = value ?? ""; }

		public char CharAt(int index) => _value[index];
		public int Length() => _value.Length;
		/// <summary>
		/// A bad range throws .NET's ArgumentOutOfRangeException, not Java's
		/// StringIndexOutOfBoundsException.
		/// </summary>
		public ICharSequence SubSequenceFormatted(int start, int end) => new String(_value.Substring(start, end - start));
		public IEnumerator<char> GetEnumerator() => _value.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public override string ToString() => _value;
	}

	public sealed partial class Long : Object
	{
		readonly long _value;

		Long(long value) { _value = value; }

		/// <summary>Java's Long.valueOf: decimal digits with an optional sign, else NumberFormatException (also for null).</summary>
		public static Long ValueOf(string s) =>
			s != null && long.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var v)
				? new Long(v) : throw new NumberFormatException("For input string: \"" + (s ?? "null") + "\"");

		public static explicit operator long(Long value) => value._value;
		public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	public partial class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
	}

	public partial class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public partial class RuntimeException : Exception
	{
		public RuntimeException(string message) : base(message) { }
	}

	public partial class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException(string message) : base(message) { }
	}

	public partial class NumberFormatException : IllegalArgumentException
	{
		public NumberFormatException(string message) : base(message) { }
	}
}

namespace Java.IO
{
	public partial class IOException : Java.Lang.Exception
	{
		public IOException(string message) : base(message) { }
	}

	public partial class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	/// <summary>java.io.File: a path with Java's rules (a child is always resolved against its parent, separators collapsed).</summary>
	public partial class File : Java.Lang.Object
	{
		public File(string pathname)
		{
			var path = string.Join("/", pathname.Split('/').Where((s, i) => s.Length > 0 || i == 0));
			Path = path.Length == 0 && pathname.StartsWith("/") ? "/" : path;
		}

		public File(File parent, string child) : this(parent == null ? child : parent.Path + "/" + child) { }

		public string Path { get; }
		public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
		public string AbsolutePath => Path.StartsWith("/") ? Path : Directory.GetCurrentDirectory().TrimEnd('/') + "/" + Path;
		public bool IsDirectory => Directory.Exists(Path);

		public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);

		public bool CreateNewFile()
		{
			if (Exists()) return false;
			try { using (new FileStream(Path, FileMode.CreateNew)) { } return true; }
			catch (System.IO.IOException ex) { throw new IOException(ex.Message); }
			catch (UnauthorizedAccessException ex) { throw new IOException(ex.Message); }
		}

		/// <summary>Makes this folder only if its parent exists.</summary>
		public bool Mkdir()
		{
			var parent = System.IO.Path.GetDirectoryName(AbsolutePath);
			if (Exists() || parent == null || !Directory.Exists(parent)) return false;
			Directory.CreateDirectory(Path);
			return true;
		}

		public bool Mkdirs()
		{
			if (Exists()) return false;
			try { Directory.CreateDirectory(Path); return true; }
			catch (System.Exception) { return false; }
		}

		/// <summary>Deletes a file or an empty folder.</summary>
		public bool Delete()
		{
			try
			{
				if (System.IO.File.Exists(Path)) System.IO.File.Delete(Path);
				else if (Directory.Exists(Path) && !Directory.EnumerateFileSystemEntries(Path).Any()) Directory.Delete(Path);
				else return false;
				return true;
			}
			catch (System.Exception) { return false; }
		}

		public override string ToString() => Path;
	}

	public partial class OutputStream : Java.Lang.Object
	{
	}

	public partial class FileOutputStream : OutputStream
	{
		readonly Stream _stream;

		public FileOutputStream(string name)
		{
			try { _stream = new FileStream(name, FileMode.Create, FileAccess.Write); }
			catch (System.Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { throw new FileNotFoundException(name + ": " + ex.Message); }
		}

		/// <summary>
		/// After Close, Write throws ObjectDisposedException; Java's FileOutputStream throws
		/// IOException.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);
		public void Close() => _stream.Dispose();
	}
}
