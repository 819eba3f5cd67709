// Stand-in for the add-on service's WCF side (CClientService.svc, CClientRegistrationService.svc,
// CClientBackupService.svc): the contracts of src/, answered from StubData and the state kept here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using Dratavo.Extensions;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.ClientBackupService;
using Dratavo.FenlaLia.Common.ClientRegistrationService;
using Dratavo.FenlaLia.Common.ClientService;

namespace FenlaLia.Stubs
{
	public class Session
	{
		public UserData User;
		public string Id;
		public int SubscriptionToken;
		public DateTime Created;
	}

	public class IssuedToken
	{
		public int UserId, FileId;
		public DateTime Timestamp;
	}

	/// <summary>What the service remembers between calls (in memory only).</summary>
	public class StubState
	{
		public readonly object Lock = new object();
		public readonly StubData Data;
		public readonly byte[] ThemePack;
		public readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
		public readonly List<Session> AllSessions = new List<Session>();
		public readonly List<IssuedToken> Tokens = new List<IssuedToken>();
		public readonly Dictionary<int, List<CSyncedGameInstance>> SyncGroups = new Dictionary<int, List<CSyncedGameInstance>>();
		public readonly Dictionary<int, string> SyncGroupNames = new Dictionary<int, string>();
		public readonly Dictionary<string, int> ComputerIds = new Dictionary<string, int>();
		public readonly Dictionary<string, byte[]> Backups = new Dictionary<string, byte[]>();
		public readonly Dictionary<int, CUsageProfile> UsageProfiles = new Dictionary<int, CUsageProfile>();
		public readonly Dictionary<int, CHardwareProfile> HardwareProfiles = new Dictionary<int, CHardwareProfile>();
		public int NextSyncId = 1;
		private static readonly Random _random = new Random();

		public StubState(StubData data, byte[] themePack)
		{
			Data = data;
			ThemePack = themePack;
		}

		public Session SessionOf(UserData user)
		{
			lock (Lock)
			{
				Session s;
				if (!Sessions.TryGetValue(user.Id, out s))
				{
					s = new Session { User = user, Id = Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow, SubscriptionToken = user.Premium ? _random.Next(1, int.MaxValue) : 0 };
					Sessions[user.Id] = s;
					AllSessions.Add(s);
				}
				return s;
			}
		}

		public List<CSyncedGameInstance> GroupsOf(int userId)
		{
			List<CSyncedGameInstance> groups;
			if (!SyncGroups.TryGetValue(userId, out groups)) SyncGroups[userId] = groups = new List<CSyncedGameInstance>();
			return groups;
		}

		public int ComputerId(int userId, string computerName)
		{
			string key = userId + "/" + (computerName ?? "").ToLowerInvariant();
			int id;
			if (!ComputerIds.TryGetValue(key, out id)) ComputerIds[key] = id = ComputerIds.Count + 1;
			return id;
		}

		public static string Describe(object value)
		{
			var sb = new StringBuilder();
			using (var writer = System.Xml.XmlWriter.Create(sb, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true }))
				new DataContractSerializer(value.GetType()).WriteObject(writer, value);
			return sb.ToString();
		}
	}

	/// <summary>Checks the CAuthToken header of the current call against the users.</summary>
	public static class Auth
	{
		// The placeholder seed of CClientLogin._outgoingEncryptionSeed: the client encrypts with it.
		private static readonly StringCipher _outgoing = new StringCipher("<OUTGOING_ENCRYPTION_SEED>");

		public static FaultException Fault(EAuthenticationStatus status)
		{
			return new FaultException(((int)status).ToString());
		}

		public static Session Check(StubState state)
		{
			MessageHeaders headers = OperationContext.Current.IncomingMessageHeaders;
			int index = headers.FindHeader(CAuthToken.HeaderName, CAuthToken.HeaderNamespace);
			CAuthToken token = index < 0 ? null : headers.GetHeader<CAuthToken>(index);
			if (token == null) throw Fault(EAuthenticationStatus.NotLoggedIn);
			if (string.IsNullOrEmpty(token.Username)) throw Fault(EAuthenticationStatus.UsernameOrEmailNotSet);
			UserData user = state.Data.Users.FirstOrDefault(u => string.Equals(u.Name, token.Username, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(u.Email, token.Username, StringComparison.OrdinalIgnoreCase));
			if (user == null) throw Fault(EAuthenticationStatus.UserNotFound);
			string password;
			try { password = _outgoing.Decrypt(token.Password); }
			catch { throw Fault(EAuthenticationStatus.InvalidCredentials); }
			if (password != user.Password) throw Fault(EAuthenticationStatus.InvalidCredentials);
			return state.SessionOf(user);
		}
	}

	// Without IncludeExceptionDetailInFaults Mono replaces the reason of a thrown FaultException.
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	public class StubClientService : CClientService
	{
		private readonly StubState _state;
		private StubData Data { get { return _state.Data; } }

		public StubClientService(StubState state) { _state = state; }

		private Session Auth() { return FenlaLia.Stubs.Auth.Check(_state); }

		private AddOnData Find(int id) { return Data.AddOns.FirstOrDefault(a => a.Id == id); }

		public CSession GetCurrentSession()
		{
			Session s = Auth();
			return new CSession { UserID = s.User.Id, SessionID = s.Id, EffectivePremiumStatus = s.User.Premium, ActualPremiumStatus = s.User.Premium, SubscriptionToken = s.SubscriptionToken };
		}

		public bool SaveHardwareProfile(CHardwareProfile profile)
		{
			Session s = Auth();
			lock (_state.Lock) _state.HardwareProfiles[s.User.Id] = profile;
			Program.Log("hardware profile of {0}: {1}", s.User.Name, StubState.Describe(profile));
			return true;
		}

		public bool SaveUsageProfile(CUsageProfile profile)
		{
			Session s = Auth();
			lock (_state.Lock) _state.UsageProfiles[s.User.Id] = profile;
			Program.Log("usage profile of {0}: {1}", s.User.Name, StubState.Describe(profile));
			return true;
		}

		public CAddOn GetAddOn(int id)
		{
			Auth();
			AddOnData a = Find(id);
			return a == null ? null : Data.ToAddOn(a);
		}

		public List<CAddOn> GetAddOns(List<int> ids)
		{
			Auth();
			return (ids ?? new List<int>()).Select(Find).Where(a => a != null).Select(Data.ToAddOn).ToList();
		}

		public CRepositoryMatch GetRepositoryMatchFromSlug(string gameSlug, string addonSlug)
		{
			Auth();
			GameData game = Data.Games.FirstOrDefault(g => string.Equals(g.Slug, gameSlug, StringComparison.OrdinalIgnoreCase));
			AddOnData a = game == null ? null : Data.AddOns.FirstOrDefault(p => p.Game == game.Id && string.Equals(p.Slug, addonSlug, StringComparison.OrdinalIgnoreCase));
			return a == null ? null : new CRepositoryMatch { Id = a.Id, LatestFiles = Data.ToAddOn(a).LatestFiles };
		}

		public string GetChangeLog(int addonID, int fileID)
		{
			Auth();
			AddOnData a = Find(addonID);
			FileData f = a == null ? null : a.Files.FirstOrDefault(p => p.Id == fileID);
			return f == null ? null : f.ChangeLog ?? string.Empty;
		}

		public string GetAddOnDescription(int id)
		{
			Auth();
			AddOnData a = Find(id);
			return a == null ? null : a.Description ?? a.Summary;
		}

		public CAddOnFile GetAddOnFile(int addonID, int fileID)
		{
			Auth();
			AddOnData a = Find(addonID);
			FileData f = a == null ? null : a.Files.FirstOrDefault(p => p.Id == fileID);
			return f == null ? null : Data.ToFile(a, f);
		}

		/// <summary>Exact: every module of a file is among the fingerprints; partial: some are.</summary>
		public CFingerprintMatchResult GetFingerprintMatches(List<long> fingerprints)
		{
			Auth();
			var wanted = new HashSet<long>(fingerprints ?? new List<long>());
			var result = new CFingerprintMatchResult { IsCacheBuilt = Data.IsCacheBuilt, ExactMatches = new List<CFingerprintMatch>(), PartialMatches = new List<CFingerprintMatch>() };
			foreach (AddOnData a in Data.AddOns)
			{
				CAddOn addon = Data.ToAddOn(a);
				var scored = addon.LatestFiles.Where(f => f.Modules.Count > 0)
					.Select(f => new { File = f, Hits = f.Modules.Count(m => wanted.Contains(m.Fingerprint)) })
					.Where(x => x.Hits > 0).OrderByDescending(x => x.Hits == x.File.Modules.Count).ThenByDescending(x => x.Hits).ThenByDescending(x => x.File.FileDate).FirstOrDefault();
				if (scored == null) continue;
				var match = new CFingerprintMatch { Id = a.Id, File = scored.File, LatestFiles = addon.LatestFiles };
				(scored.Hits == scored.File.Modules.Count ? result.ExactMatches : result.PartialMatches).Add(match);
			}
			return result;
		}

		/// <summary>A folder matches a module of the same name that shares at least half of its file fingerprints.</summary>
		public List<CFuzzyMatch> GetFuzzyMatches(int gameID, List<CFolderFingerprint> folderFingerprints)
		{
			Auth();
			var matches = new List<CFuzzyMatch>();
			foreach (AddOnData a in Data.AddOns.Where(p => p.Game == gameID))
			{
				foreach (FileData f in a.Files.OrderByDescending(p => p.Date))
				{
					bool hit = Data.Scans(f.Id).Any(scan => (folderFingerprints ?? new List<CFolderFingerprint>()).Any(folder =>
						string.Equals(folder.Foldername, scan.Foldername, StringComparison.OrdinalIgnoreCase) && folder.Fingerprints != null
						&& scan.IndividualFingerprints.Count(folder.Fingerprints.Contains) * 2 >= scan.IndividualFingerprints.Count));
					if (!hit) continue;
					CAddOn addon = Data.ToAddOn(a);
					matches.Add(new CFuzzyMatch { Id = a.Id, File = addon.LatestFiles.First(p => p.Id == f.Id), LatestFiles = addon.LatestFiles });
					break;
				}
			}
			return matches;
		}

		private CDownloadToken IssueToken(Session s, int fileID)
		{
			if (Data.AddOnOfFile(fileID) == null) throw new FaultException("Unknown file " + fileID);
			var token = new IssuedToken { UserId = s.User.Id, FileId = fileID, Timestamp = DateTime.UtcNow };
			lock (_state.Lock) _state.Tokens.Add(token);
			var endpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
			return new CDownloadToken { IPAddress = endpoint == null ? "127.0.0.1" : endpoint.Address, Timestamp = token.Timestamp };
		}

		public CDownloadToken GetDownloadToken(int fileID)
		{
			return IssueToken(Auth(), fileID);
		}

		public CDownloadToken GetSecureDownloadToken(int fileID, int userID, bool hasPremium, int subscriptionToken)
		{
			Session s = Auth();
			if (userID != s.User.Id) throw FenlaLia.Stubs.Auth.Fault(EAuthenticationStatus.NotLoggedIn);
			if (subscriptionToken != s.SubscriptionToken || (hasPremium && !s.User.Premium)) throw FenlaLia.Stubs.Auth.Fault(EAuthenticationStatus.NoSubscriptionControl);
			return IssueToken(s, fileID);
		}

		public List<CNotification> GetNotifications(int notificationID)
		{
			Auth();
			return Data.Notifications.Where(n => n.Id > notificationID).OrderBy(n => n.Id)
				.Select(n => new CNotification { ID = n.Id, Title = n.Title, Message = (n.Message ?? "").Trim(), DatePosted = n.Date.ToUniversalTime() }).ToList();
		}

		public CCampaign GetActiveCampaign()
		{
			Auth();
			DateTime now = DateTime.UtcNow;
			CampaignData c = Data.Campaigns.FirstOrDefault(p => p.Start.ToUniversalTime() <= now && now < p.End.ToUniversalTime());
			return c == null ? null : new CCampaign { ThemeToken = c.Token };
		}

		public string GetThemePackHash()
		{
			Auth();
			return _state.ThemePack.ComputeHash();
		}

		private CServiceResponse Sync(int instanceID, Func<Session, CSyncedGameInstance, CServiceResponse> action)
		{
			Session s = Auth();
			if (!s.User.Premium) return new CServiceResponse(EServiceResponseStatus.Fail, "Sync needs a premium account.");
			lock (_state.Lock)
			{
				CSyncedGameInstance group = _state.GroupsOf(s.User.Id).FirstOrDefault(g => g.InstanceID == instanceID);
				return group == null ? new CServiceResponse(EServiceResponseStatus.NotFound, "No sync group " + instanceID) : action(s, group);
			}
		}

		public CServiceResponse<List<CSyncedGameInstance>> GetSyncProfile()
		{
			Session s = Auth();
			if (!s.User.Premium) return new CServiceResponse<List<CSyncedGameInstance>>(EServiceResponseStatus.Fail, "Sync needs a premium account.");
			lock (_state.Lock) return new CServiceResponse<List<CSyncedGameInstance>>(EServiceResponseStatus.Success, null) { Value = _state.GroupsOf(s.User.Id).ToList() };
		}

		public CServiceResponse<CSyncedGameInstance> CreateSyncGroup(string instanceName, int gameID, string computerName, string instanceGUID, string instanceLabel)
		{
			Session s = Auth();
			if (!s.User.Premium) return new CServiceResponse<CSyncedGameInstance>(EServiceResponseStatus.Fail, "Sync needs a premium account.");
			if (!Data.Games.Any(g => g.Id == gameID)) return new CServiceResponse<CSyncedGameInstance>(EServiceResponseStatus.NotFound, "No game " + gameID);
			lock (_state.Lock)
			{
				List<CSyncedGameInstance> groups = _state.GroupsOf(s.User.Id);
				if (groups.Any(g => g.GameID == gameID && string.Equals(_state.SyncGroupNames[g.InstanceID], instanceName, StringComparison.OrdinalIgnoreCase)))
					return new CServiceResponse<CSyncedGameInstance>(EServiceResponseStatus.NameConflict, "A sync group named " + instanceName + " exists.");
				var group = new CSyncedGameInstance
				{
					InstanceID = _state.NextSyncId++, GameID = gameID, Addons = new List<CSyncedAddon>(), LastBackupDate = DateTime.MinValue,
					Computers = new List<CSyncedComputer> { new CSyncedComputer { ComputerID = _state.ComputerId(s.User.Id, computerName), ComputerName = computerName, InstanceGuid = instanceGUID } }
				};
				groups.Add(group);
				_state.SyncGroupNames[group.InstanceID] = instanceName;
				Program.Log("sync group {0} '{1}' created by {2} on {3} ({4})", group.InstanceID, instanceName, s.User.Name, computerName, instanceLabel);
				return new CServiceResponse<CSyncedGameInstance>(EServiceResponseStatus.Success, null) { Value = group };
			}
		}

		public CServiceResponse JoinSyncGroup(int instanceID, string computerName, string instanceGUID, string instanceLabel)
		{
			return Sync(instanceID, (s, group) =>
			{
				if (group.Computers.Any(c => string.Equals(c.InstanceGuid, instanceGUID, StringComparison.OrdinalIgnoreCase)))
					return new CServiceResponse(EServiceResponseStatus.NameConflict, "This game instance is already in the group.");
				group.Computers.Add(new CSyncedComputer { ComputerID = _state.ComputerId(s.User.Id, computerName), ComputerName = computerName, InstanceGuid = instanceGUID });
				return new CServiceResponse(EServiceResponseStatus.Success);
			});
		}

		public CServiceResponse LeaveSyncGroup(int instanceID, int computerID, string instanceGUID)
		{
			return Sync(instanceID, (s, group) =>
			{
				if (group.Computers.RemoveAll(c => c.ComputerID == computerID && string.Equals(c.InstanceGuid, instanceGUID, StringComparison.OrdinalIgnoreCase)) == 0)
					return new CServiceResponse(EServiceResponseStatus.NotFound, "This game instance is not in the group.");
				if (group.Computers.Count == 0) _state.GroupsOf(s.User.Id).Remove(group);
				return new CServiceResponse(EServiceResponseStatus.Success);
			});
		}

		public CServiceResponse SaveSyncSnapshot(int instanceID, List<CSyncedAddon> syncedAddons)
		{
			return Sync(instanceID, (s, group) =>
			{
				group.Addons = (syncedAddons ?? new List<CSyncedAddon>()).ToList();
				return new CServiceResponse(EServiceResponseStatus.Success);
			});
		}

		public CServiceResponse SaveSyncTransactions(int instanceID, List<CSyncTransaction> transactions)
		{
			return Sync(instanceID, (s, group) =>
			{
				foreach (CSyncTransaction t in transactions ?? new List<CSyncTransaction>())
				{
					group.Addons.RemoveAll(a => a.AddonID == t.AddonID);
					if (t.Type != ESyncTransactionType.Uninstallation) group.Addons.Add(new CSyncedAddon { AddonID = t.AddonID, FileID = t.FileID });
				}
				return new CServiceResponse(EServiceResponseStatus.Success);
			});
		}

		public Stream GetAddOnDump(int id)
		{
			Auth();
			AddOnData a = Find(id);
			if (a == null) throw new FaultException("Unknown add-on " + id);
			var stream = new MemoryStream();
			new DataContractSerializer(typeof(CAddOn)).WriteObject(stream, Data.ToAddOn(a));
			stream.Position = 0;
			return stream;
		}

		public ClientServiceStatistics GetClientServiceStatistics()
		{
			Auth();
			lock (_state.Lock)
			{
				DateTime now = DateTime.UtcNow;
				var recent = new Dictionary<TimeSpan, int>();
				foreach (TimeSpan span in new[] { TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(7) })
					recent[span] = _state.AllSessions.Count(p => now - p.Created <= span);
				return new ClientServiceStatistics
				{
					TotalSessions = _state.AllSessions.Count,
					PremiumUsers = _state.Sessions.Values.Count(p => p.User.Premium),
					NonPremiumUsers = _state.Sessions.Values.Count(p => !p.User.Premium),
					RecentSessionTotals = recent
				};
			}
		}

		public string ResetAllAddonCache()
		{
			Auth();
			Data.ResetScans(Data.AllFiles.Select(f => f.Id));
			Data.ScanAll();
			return "Fingerprints of " + Data.AddOns.Count + " add-ons rebuilt.";
		}

		public string ResetSingleAddonCache(int id)
		{
			Auth();
			AddOnData a = Find(id);
			if (a == null) return "Add-on " + id + " not found.";
			Data.ResetScans(a.Files.Select(f => f.Id));
			a.Files.ForEach(f => Data.Scans(f.Id));
			return "Fingerprints of " + a.Name + " rebuilt.";
		}
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	public class StubRegistrationService : CClientRegistrationService
	{
		private readonly StubState _state;

		public StubRegistrationService(StubState state) { _state = state; }

		public DateTime GetCacheFileDate(ECacheFileType type)
		{
			switch (type)
			{
				case ECacheFileType.Game: return _state.Data.FileDate("games.xml");
				case ECacheFileType.Category: return _state.Data.FileDate("categories.xml");
				default: throw new FaultException("Unknown cache file " + type);
			}
		}

		public bool IsUsernameAvailable(string username)
		{
			lock (_state.Lock)
				return !string.IsNullOrWhiteSpace(username) && !_state.Data.Users.Any(u => string.Equals(u.Name, username.Trim(), StringComparison.OrdinalIgnoreCase));
		}

		public CRegisterUserResult RegisterUser(string username, string password, string firstname, string lastname, string birthdate, string gender, string country, string region, string city, string email, bool newsletter)
		{
			lock (_state.Lock)
			{
				string problem = !IsUsernameAvailable(username) ? "The username is not available."
					: string.IsNullOrEmpty(password) || password.Length < 6 ? "The password needs at least 6 characters."
					: string.IsNullOrEmpty(email) || !email.Contains("@") ? "The e-mail address is not valid."
					: _state.Data.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) ? "The e-mail address is already registered." : null;
				if (problem != null) return new CRegisterUserResult { IsSuccessful = false, Message = problem };
				var user = new UserData { Id = _state.Data.Users.Max(u => u.Id) + 1, Name = username.Trim(), Password = password, Email = email, Premium = false };
				_state.Data.Users.Add(user);
				Program.Log("registered user {0} ({1})", user.Name, user.Id);
				return new CRegisterUserResult { IsSuccessful = true, UserID = user.Id };
			}
		}
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	public class StubBackupService : CClientBackupService
	{
		private readonly StubState _state;

		public StubBackupService(StubState state) { _state = state; }

		public void SaveUserBackup(CUserBackupMessage request)
		{
			Session s = Auth.Check(_state);
			if (request.SessionID != s.Id) throw Auth.Fault(EAuthenticationStatus.NotLoggedIn);
			var bytes = new MemoryStream();
			request.FileByteStream.CopyTo(bytes);
			lock (_state.Lock)
			{
				CSyncedGameInstance group = _state.GroupsOf(s.User.Id).FirstOrDefault(g => g.InstanceID == request.InstanceID);
				if (group == null) throw new FaultException("No sync group " + request.InstanceID);
				_state.Backups[s.User.Id + "/" + group.InstanceID] = bytes.ToArray();
				group.LastBackupDate = DateTime.UtcNow;
				group.LastBackupFingerprint = request.Fingerprint;
				group.LastBackupScreenWidth = request.ScreenWidth;
				group.LastBackupScreenHeight = request.ScreenHeight;
			}
			Program.Log("backup of {0} for sync group {1}: {2} bytes, fingerprint {3}", s.User.Name, request.InstanceID, bytes.Length, request.Fingerprint);
		}
	}
}
