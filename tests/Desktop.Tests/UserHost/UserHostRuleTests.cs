/*
 * Tests the user host's rules in-process, without an agent. They cover how command-line arguments
 * become a mode entry, how a trailing ",number" on an icon path selects an index, how the
 * documents variable expands, and how a zone URI is matched against trusted-server entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Common;
using Galdezo.Deploy;
using Galdezo.UserHost;
using Xunit;

namespace Desktop.Tests.UserHost
{
	public class UserHostRuleTests
	{
		/// <summary>
		/// The four rows spell the mode pair in different ways: bare, with a double dash, with a
		/// slash and colon, and as two separate words. Each must give the same MODE entry.
		/// </summary>
		[Theory]
		[InlineData("mode=system")]
		[InlineData("--mode=system")]
		[InlineData("/mode:system")]
		[InlineData("--mode", "system")]
		public void ArgumentsNameTheMode(params string[] args)
		{
			// Index 0 holds the program name and is skipped by the start index of 1. The trailing
			// "startup" is a bare word that must stay its own key after the mode's value has been
			// taken.
			List<string> line = new List<string> { "Galdezo.UserHost.exe" };
			line.AddRange(args);
			line.Add("startup");
			Dictionary<string, string> parsed = CmdLine.ParseArguments(line.ToArray(), 1);
			Assert.Equal("system", parsed["MODE"]);
			Assert.True(parsed.ContainsKey("startup"));
			Assert.False(parsed.ContainsKey("Galdezo.UserHost.exe"));
			// Main sets Silent for mode=system and Normal otherwise; the later checks ask for Service and User.
			Assert.Equal(OperatingMode.Service, OperatingMode.Silent);
			Assert.Equal(OperatingMode.User, OperatingMode.Normal);
		}

		[Fact]
		public void IconIndexFollowsTheLastComma()
		{
			// The folder is named "a,b" so the path holds a comma that is not followed by a
			// number. The parser must not read it as an index.
			string dir = Path.Combine(Path.GetTempPath(), "galdezo-icon-" + Guid.NewGuid().ToString("N"), "a,b");
			Directory.CreateDirectory(dir);
			string png = Path.Combine(dir, "icon.png");
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(8, 8))
				bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			UserHostService service = new UserHostService();
			Assert.Equal(File.ReadAllBytes(png), service.ExtractIcon(png, null)); // a comma in the folder is no index
			Assert.NotNull(service.ExtractIcon(png + ",-3", 16)); // "-index": not an icon file, the picture itself
			Assert.Null(service.ExtractIcon(png + ",x", 16)); // no number: part of the (missing) file name
			// Deleting the GUID parent folder also removes the "a,b" folder and the PNG inside it.
			Directory.Delete(Path.GetDirectoryName(dir), true);
		}

		[Fact]
		public void DocumentsIsTheUsersDocumentsFolder()
		{
			// SetVariables fills the static Variables set, so it must run before Parse can expand
			// ${documents}.
			UserHostService.SetVariables();
			Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "a.txt"), UserHostService.Variables.Parse("${documents}/a.txt"));
		}

		[Theory]
		[InlineData("https://zone.example/", "https://zone.example", true)]
		[InlineData("https://zone.example:8443/x", "https://zone.example:8443/", true)]
		[InlineData("http://zone.example/", "https://zone.example/", false)]
		[InlineData("https://zone.example:8443/", "https://zone.example/", false)]
		[InlineData("http://eu.zone.example:81/", "*.zone.example", true)]
		[InlineData("https://zone.example.evil/", "zone.example", false)]
		[InlineData("https://ZONE.example/", "zone.EXAMPLE", true)]
		public void TrustedServersMatch(string zone, string trusted, bool match)
		{
			// The empty first entry must match nothing, since the false rows stay false with it
			// present. Scheme and an explicit port must agree, and a missing trailing slash is
			// ignored. "*." matches subdomains even on another scheme and port, for example
			// eu.zone.example:81 over http. A bare host needs an exact host, not a suffix, and
			// case never matters.
			Assert.Equal(match, new Uri(zone).IsMatch(new[] { "", trusted }));
		}
	}
}
