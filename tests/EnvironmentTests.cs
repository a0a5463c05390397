/*
 * Covers the process-wide environment: nested Open and Close counting, version and in-process
 * mode, and parameter lists checked for pairing and for timing. It also covers opening from a
 * parameter file and status texts. These tests open and close the environment themselves.
 */
using System.IO;
using Xunit;
using TIBCO.Rendezvous;

// The native state is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Messaging.Tests
{
	public class EnvironmentTests
	{
		[Fact]
		public void OpenAndCloseCountOpens()
		{
			Environment.Open();
			Environment.Open();
			// Two opens need two closes; after only the first close, the default queue is still
			// usable. A third close fails with NotInitialized, and creating a Queue throws as
			// well.
			Environment.Close();
			Assert.Equal("tibrvDefaultQueue", Environment.DefaultQueue.Name);
			Environment.Close();
			var e = Assert.Throws<RendezvousException>(() => Environment.Close());
			Assert.Equal(Status.NotInitialized, e.Status);
			Assert.Equal("Not initialized", e.Message);
			Assert.Throws<RendezvousException>(() => new Queue());
		}

		[Fact]
		public void VersionAndIpm()
		{
			Assert.False(string.IsNullOrEmpty(Environment.Version));
			Assert.True(Environment.IsIPM());
		}

		[Fact]
		public void SetRVParametersChecksWordsAndTime()
		{
			// Parameters go in flag and value pairs, and null is accepted. In "-a b c" the word
			// "c" has no flag, which gives InvalidArgument.
			Assert.Equal(Status.OK, Environment.SetRVParameters(new[] { "-reliability", "5", "-logfile", "x.log" }));
			Assert.Equal(Status.OK, Environment.SetRVParameters(null));
			var bad = Assert.Throws<RendezvousException>(() => Environment.SetRVParameters(new[] { "-a", "b", "c" }));
			Assert.Equal(Status.InvalidArgument, bad.Status);
			Environment.Open();
			try
			{
				// Once the environment is open, even a malformed list is refused with
				// NotPermitted, so the timing check comes before the pairing check.
				var late = Assert.Throws<RendezvousException>(() => Environment.SetRVParameters(new[] { "-a" }));
				Assert.Equal(Status.NotPermitted, late.Status);
			}
			finally
			{
				Environment.Close();
			}
		}

		[Fact]
		public void OpenWithConfigurationFile()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "-reliability 5\n-logfile x.log\n");
			Environment.StringEncoding = null;
			Environment.Open(path);
			Environment.Close();
			// A word before any flag makes the file invalid. A failed open leaves the environment
			// closed, so the Close at the end reports NotInitialized.
			File.WriteAllText(path, "stray -reliability 5");
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => Environment.Open(path)).Status);
			File.Delete(path);
			Assert.Equal(Status.FileNotFound, Assert.Throws<RendezvousException>(() => Environment.Open(path)).Status);
			Assert.Equal(Status.NotInitialized, Assert.Throws<RendezvousException>(() => Environment.Close()).Status);
		}

		[Fact]
		public void StatusTexts()
		{
			Assert.Equal("Success", RendezvousException.GetStatusText(Status.OK));
			Assert.Equal("Timeout", RendezvousException.GetStatusText(Status.Timeout));
			// A code with no known meaning maps to a generic text instead of throwing.
			Assert.Equal("Unknown status code", RendezvousException.GetStatusText((Status)999));
		}
	}
}
