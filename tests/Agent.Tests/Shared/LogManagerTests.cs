/*
 * Tests the file log sink added with LogManager.Add: size-based rotation that keeps a fixed number
 * of old files, and level filtering. It first checks that the LogLevel aliases equal their main
 * levels.
 */
using System;
using System.IO;
using System.Linq;
using Galdezo.Logger;
using Xunit;

namespace Agent.Tests.Shared
{
	public class LogManagerTests
	{
		[Fact]
		public void FileSinkRotatesAndKeepsRotateCountFiles()
		{
			string dir = Path.Combine(Path.GetTempPath(), "galdezo-log-" + Guid.NewGuid().ToString("N"));
			string path = Path.Combine(dir, "agent.log");

			// Level Debug, rotate count 2 and a 300-byte bound on each file (asserted below).
			// Forty lines of over forty characters pass 300 bytes many times, so only agent.log,
			// .1 and .2 remain.
			LogManager.Add(path, LogLevel.Debug, true, true, 2, 300);

			for (int i = 0; i < 40; i++)
			{
				LogManager.Write(LogLevel.Debug, "rotation test line {0} {1}", i, new string('x', 20));
			}

			string[] files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();

			Assert.Equal(new[] { "agent.log", "agent.log.1", "agent.log.2" }, files);
			Assert.All(Directory.GetFiles(dir), f => Assert.True(new FileInfo(f).Length <= 300));
			Assert.Contains("rotation test line 39", File.ReadAllText(path));
			Assert.Contains("rotation test line", File.ReadAllText(path + ".2"));
			// The last line written stays in agent.log rather than in agent.log.1.
			Assert.DoesNotContain("rotation test line 39", File.ReadAllText(path + ".1"));
		}

		[Fact]
		public void AliasesAreOneLevelAndLevelsFilter()
		{
			Assert.Equal(LogLevel.Information, LogLevel.Info);
			Assert.Equal(LogLevel.Information, LogLevel.Message);
			Assert.Equal(LogLevel.Trace, LogLevel.Verbose);
			Assert.Equal(LogLevel.Trace, LogLevel.DETAIL);
			Assert.Equal(LogLevel.Warning, LogLevel.Warn);
			Assert.Equal(LogLevel.Fatal, LogLevel.Critical);
			Assert.Equal("Information", LogLevel.Info.ToString());

			string dir = Path.Combine(Path.GetTempPath(), "galdezo-log-" + Guid.NewGuid().ToString("N"));
			string path = Path.Combine(dir, "levels.log");

			LogManager.Add(path, LogLevel.Warning, false, true, 1, 0);
			LogManager.Write(LogLevel.Info, "info-not-written");
			LogManager.Write(LogLevel.Error, "failed {0}", "here");
			// The exception is passed with no placeholder for it, yet its message reaches the
			// file.
			LogManager.Write(LogLevel.Warn, "with exception", new InvalidOperationException("inner-text"));

			string text = File.ReadAllText(path);

			Assert.DoesNotContain("info-not-written", text);
			Assert.Contains("failed here", text);
			Assert.Contains("inner-text", text);
		}
	}
}
