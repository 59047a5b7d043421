using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Agent.Shared
{
	public static class CertificateStore
	{
		public enum StoreType
		{
			LocalMachine,
			CurrentUser
		}

		// Adds a (self-signed) certificate to the trusted root authorities of the given store, once.
		public static void AddTrustedRoot(StoreType type, X509Certificate2 certificate)
		{
			using X509Store store = new(StoreName.Root, type == StoreType.LocalMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);

			store.Open(OpenFlags.ReadWrite);

			if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
			{
				store.Add(new X509Certificate2(certificate.RawData));
			}
		}
	}
}
