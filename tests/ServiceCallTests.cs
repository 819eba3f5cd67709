/*
 * Checks CServiceProxy.TryCall on the shared, signed-in proxy instance. One test sends add-on
 * detail and admin calls through it. The other counts how often its delegate runs, to show which
 * faults are retried. That test records each channel passed in, so a retry shows as a second,
 * different client object. It also maps a host name to a loopback listener on port 80 through
 * /etc/hosts, and undoes both in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.ClientService;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class ServiceCallTests
	{
		/// <summary>
		/// The add-on details and admin calls a signed-in user makes through TryCall reach the service.
		/// </summary>
		[Fact]
		public void DetailsAndAdminCallsGoThroughTryCall()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CServiceProxy proxy = CServiceProxy.Instance;
			Assert.Equal("Per-second damage.", proxy.TryCall(svc => svc.GetChangeLog(102, 1021)));
			Assert.Contains("LibStubby lets add-ons share", proxy.TryCall(svc => svc.GetAddOnDescription(101)));
			Assert.Equal(new[] { 2 }, proxy.TryCall(svc => svc.GetNotifications(1)).Select(p => p.ID));
			ClientServiceStatistics statistics = proxy.TryCall(svc => svc.GetClientServiceStatistics());
			// Only a relation between the counters is checked, not their exact values.
			Assert.True(statistics.PremiumUsers >= 1 && statistics.TotalSessions >= statistics.PremiumUsers);
			Assert.Equal("Fingerprints of LibStubby rebuilt.", proxy.TryCall(svc => svc.ResetSingleAddonCache(101)));
			Assert.StartsWith("Fingerprints of ", proxy.TryCall(svc => svc.ResetAllAddonCache()));
			using (Stream dump = proxy.TryCall(svc => svc.GetAddOnDump(102)))
				Assert.Equal(102, ((CAddOn)new DataContractSerializer(typeof(CAddOn)).ReadObject(dump)).Id);
		}

		/// <summary>
		/// A fault carrying an authentication status is rethrown at once, another fault after a second try; a
		/// communication failure is rethrown without an Internet connection, and with one (www.google.com:80
		/// mapped to a listener here) it is retried once on a new channel.
		/// </summary>
		[Fact]
		public void TryCallRethrowsStatusFaultsAndRetriesCommunicationFailuresOnce()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CServiceProxy proxy = CServiceProxy.Instance;
			int calls = 0;
			// UserID + 1 names another user, so the fault's message is the NotLoggedIn status, and
			// the single call shows there was no retry.
			FaultException fault = Assert.ThrowsAny<FaultException>(() => proxy.TryCall(svc => { calls++; return svc.GetSecureDownloadToken(1011, proxy.UserID + 1, false, proxy.SubscriptionToken); }));
			Assert.Equal(((int)EAuthenticationStatus.NotLoggedIn).ToString(), fault.Message);
			Assert.Equal(1, calls);
			calls = 0;
			// Item 999 gives a fault without that status, so the delegate runs twice before
			// TryCall rethrows.
			Assert.ThrowsAny<FaultException>(() => proxy.TryCall(svc => { calls++; return svc.GetAddOnDump(999); }));
			Assert.Equal(2, calls);

			List<CClientServiceClient> clients = new List<CClientServiceClient>();
			// Fails only on its first call, so any retry succeeds; every channel it receives is
			// recorded.
			CServiceProxy.CallDelegate<string> dropFirst = svc =>
			{
				clients.Add(svc);
				if (clients.Count == 1) throw new CommunicationException("The connection was dropped.");
				return svc.GetChangeLog(101, 1011);
			};
			Assert.Throws<CommunicationException>(() => proxy.TryCall(dropFirst));
			Assert.Single(clients);

			string hosts = File.ReadAllText("/etc/hosts");
			TcpListener google = new TcpListener(IPAddress.Loopback, 80);
			try
			{
				// With the host resolving to a listening loopback port the connection counts as
				// present, so the failure is retried.
				File.AppendAllText("/etc/hosts", "\n127.0.0.1 www.google.com\n");
				google.Start();
				clients.Clear();
				Assert.Equal("First release.", proxy.TryCall(dropFirst));
				Assert.Equal(2, clients.Count);
				Assert.NotSame(clients[0], clients[1]);
			}
			finally
			{
				google.Stop();
				File.WriteAllText("/etc/hosts", hosts);
			}
		}
	}
}
