// Stand-in for NiceIO's NPath (an outside path library not served here): only the members the project calls, over System.IO.
using System;
using System.IO;

namespace NiceIO
{
	public class NPath
	{
		readonly string path;

		public NPath(string path)
		{
			// Keeps the path as given apart from trailing slashes, where NiceIO splits it into
			// elements and folds away "." and ".." parts.
			if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0)
				throw new ArgumentException("Not a path: '" + path + "'");
			this.path = path.Length > 1 ? path.TrimEnd('/') : path;
		}

		public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());

		public static NPath CreateTempDirectory(string prefix)
		{
			return new NPath(Directory.CreateTempSubdirectory(prefix).FullName);
		}

		public bool IsRelative => !Path.IsPathRooted(path);

		public string FileName => Path.GetFileName(path);

		public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(path);

		public NPath Parent => new NPath(Path.GetDirectoryName(path));

		public NPath Combine(string append)
		{
			return new NPath(Path.Combine(path, append));
		}

		public bool Exists()
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		public bool FileExists()
		{
			return File.Exists(path);
		}

		public NPath MakeAbsolute()
		{
			return new NPath(Path.GetFullPath(path));
		}

		public NPath EnsureDirectoryExists()
		{
			Directory.CreateDirectory(path);
			return this;
		}

		// Copies a file or a directory tree; into a directory when the destination is one.
		public NPath Copy(NPath destination)
		{
			var target = Directory.Exists(destination.path) ? destination.Combine(FileName) : destination;
			if (Directory.Exists(path))
			{
				target.EnsureDirectoryExists();
				foreach (var entry in Directory.GetFileSystemEntries(path))
					new NPath(entry).Copy(target.Combine(Path.GetFileName(entry)));
			}
			else
			{
				target.Parent.EnsureDirectoryExists();
				File.Copy(path, target.path, true);
			}
			return target;
		}

		public NPath ChangeExtension(string extension)
		{
			return new NPath(Path.ChangeExtension(path, extension));
		}

		public NPath[] Files(string filter = "*")
		{
			return Array.ConvertAll(Directory.GetFiles(path, filter), f => new NPath(f));
		}

		public string ReadAllText()
		{
			return File.ReadAllText(path);
		}

		public NPath WriteAllText(string text)
		{
			File.WriteAllText(path, text);
			return this;
		}

		public override string ToString()
		{
			return path;
		}

		public override bool Equals(object obj)
		{
			return obj is NPath other && other.path == path;
		}

		public override int GetHashCode()
		{
			return path.GetHashCode();
		}

		public static implicit operator string(NPath path)
		{
			return path?.path;
		}
	}

	public static class Extensions
	{
		public static NPath ToNPath(this string path)
		{
			return path == null ? null : new NPath(path);
		}
	}
}
