using Xunit;
using TIBCO.Rendezvous;

namespace Messaging.Tests
{
	public class SecureDaemonTests : OpenEnvironment
	{
		const string Certificate = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n";
		const string Key = "-----BEGIN PRIVATE KEY-----\nMIIE\n-----END PRIVATE KEY-----\n";

		[Fact]
		public void SslDaemonNeedsAUserCredential()
		{
			// The credential store is process-wide; every test closes the environment down to
			// zero opens, which clears it, so this test starts without one.
			Assert.Equal(Status.NotPermitted, Assert.Throws<RendezvousException>(() => new NetTransport("7500", null, "ssl:localhost:7500")).Status);
			SDContext.SetUserNameWithPassword("user", "pw");
			var secure = new NetTransport("7500", null, "ssl:localhost:7500");
			Assert.Equal("ssl:localhost:7500", secure.Daemon);
		}

		[Fact]
		public void CredentialChecks()
		{
			SDContext.SetUserCertificateWithKey(Certificate + Key, "pw");
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => SDContext.SetUserCertificateWithKey("plain text", "pw")).Status);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => SDContext.SetUserCertificateWithKey(new byte[0], "pw")).Status);
			SDContext.SetUserCertificateWithKey(new byte[] { 0x30, 0x82 }, "pw");
			SDContext.SetDaemonCertificate(SDContext.SecureDaemonAnyName, Certificate);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => SDContext.SetDaemonCertificate("daemon", "no certificate")).Status);
			Assert.Equal(Status.InvalidArgument, Assert.Throws<RendezvousException>(() => SDContext.SetUserNameWithPassword("", "pw")).Status);
		}
	}
}
