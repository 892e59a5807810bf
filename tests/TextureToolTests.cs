/*
 * Tests a command-line texture tool by running it as a separate dotnet process and checking its
 * exit codes, printed output and written files. Each test instance gets its own temp directory,
 * which is deleted on dispose. The theory round-trips generated pixels through compress and
 * decompress, and the facts check usage errors and a library failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	public class TextureToolTests : IDisposable
	{
		readonly string dir = Directory.CreateTempSubdirectory("etc").FullName;

		public void Dispose() => Directory.Delete(dir, true);

		// Runs the tool as its start command does: dotnet N3DSTextureTool.dll args.
		static (int code, string output) Run(params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "N3DSTextureTool.dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			using (var process = Process.Start(start))
			{
				// Reading all of stdout before waiting keeps the child from blocking on a full
				// pipe.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		[Theory]
		[InlineData("RGB8", 48)]
		[InlineData("RGBA8", 96)]
		public void CompressThenDecompressKeepsPixels(string format, int length)
		{
			const int width = 10, height = 6;
			var pixels = new byte[width * height * 4];
			for (var i = 0; i < pixels.Length; i++)
				pixels[i] = (byte)(i % 4 == 3 ? i * 5 : i % 4 == 0 ? 100 + i / 4 % width * 6 : 90);
			string raw = Path.Combine(dir, "in.rgba"), etc = Path.Combine(dir, "out.etc"), back = Path.Combine(dir, "back.rgba");
			File.WriteAllBytes(raw, pixels);

			var compress = Run("compress", format, raw, "" + width, "" + height, etc);
			Assert.Equal(0, compress.code);
			Assert.Contains("should compress to " + length + " bytes.", compress.output);
			Assert.Contains("..\n", compress.output);
			Assert.Equal(length, new FileInfo(etc).Length);

			Assert.Equal(0, Run("decompress", format, etc, "" + width, "" + height, back).code);
			var decoded = File.ReadAllBytes(back);
			Assert.Equal(pixels.Length, decoded.Length);
			// Colour channels may drift by up to 24 and alpha by up to 8; RGB8 output is expected
			// to decode alpha as 255.
			for (var i = 0; i < pixels.Length; i++)
				if (i % 4 != 3)
					Assert.InRange(Math.Abs(pixels[i] - decoded[i]), 0, 24);
				else
					Assert.InRange(Math.Abs((format == "RGBA8" ? pixels[i] : 255) - decoded[i]), 0, 8);
		}

		[Fact]
		public void WrongArgumentsPrintUsage()
		{
			var none = Run();
			Assert.Equal(1, none.code);
			Assert.StartsWith("Usage:", none.output);
			// An unknown command exits with 2 rather than 1.
			var unknown = Run("convert", "RGB8", "a", "1", "1", "b");
			Assert.Equal(2, unknown.code);
			Assert.Contains("Usage:", unknown.output);
			var four = Run("compress", "RGB8", "a", "1");
			Assert.Equal(1, four.code);
			Assert.StartsWith("Usage:", four.output);
		}

		[Fact]
		public void ALibraryFailureExitsWithoutOutput()
		{
			string raw = Path.Combine(dir, "in.rgba"), etc = Path.Combine(dir, "out.etc");
			File.WriteAllBytes(raw, new byte[16]);
			// A zero width makes the tool exit with 3, print a failure message and write no output
			// file.
			var compress = Run("compress", "RGB8", raw, "0", "4", etc);
			Assert.Equal(3, compress.code);
			Assert.Contains("failure", compress.output);
			Assert.False(File.Exists(etc));
		}
	}
}
