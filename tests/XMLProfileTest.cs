/*
 * Checks that XMLProfile returns the first of two equal keys, gives the caller's default for a
 * missing section or key, keeps changes and new sections through a write and re-read, and keeps no
 * earlier values after reading a missing file.
 */
namespace ZalriLor.Tests
{
	using System.IO;
	using Xunit;

	public class XMLProfileTest
	{
		[Fact]
		public void ReadsTheFirstOfEqualKeysFallsBackToTheDefaultAndReadsBackWhatItWrites()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<Section><Key value=\"first\" /><Key value=\"second\" /></Section>");
			XMLProfile profile = new XMLProfile();
			profile.ReadFile(file);
			Assert.Equal("first", profile.GetProfileString("Section", "Key", null));
			Assert.Equal("default", profile.GetProfileString("Section", "Other", "default"));
			Assert.Equal("default", profile.GetProfileString("Other", "Key", "default"));

			profile.WriteProfileString("Section", "Key", "changed");
			profile.WriteProfileString("Section", "Added", "added");
			profile.WriteProfileString("Second", "Key", "second");
			profile.WriteFile(file);
			XMLProfile written = new XMLProfile();
			written.ReadFile(file);
			Assert.Equal("changed", written.GetProfileString("Section", "Key", null));
			Assert.Equal("added", written.GetProfileString("Section", "Added", null));
			Assert.Equal("second", written.GetProfileString("Second", "Key", null));

			// The test never creates this path, so the read has no file to load.
			written.ReadFile(file + ".missing");
			Assert.Null(written.GetProfileString("Section", "Key", null));
			File.Delete(file);
		}
	}
}
