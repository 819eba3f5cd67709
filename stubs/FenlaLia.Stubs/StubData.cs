// Stand-in for the add-on service's database: users, games, categories, add-ons with their files
// (module folders under data/files/<fileId>/), notifications, campaigns and packs, read from the
// XML files in stubs/data, and turned into the client's own models on request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;

namespace FenlaLia.Stubs
{
	public class UserData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Password;
		[XmlIgnore] public bool Premium; // unpaid until a test's own call sets it (Program.SetPremium)
		[XmlAttribute] public string Email;
	}

	public class HintData
	{
		[XmlAttribute] public EHintType Type;
		[XmlAttribute] public string Path;
		[XmlAttribute] public string Key;
	}

	public class RuleData
	{
		[XmlAttribute] public string Extension;
		[XmlAttribute] public string CommentStrip;
		[XmlAttribute] public string Inclusion;
	}

	public class GameData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Slug;
		[XmlAttribute] public string Executable;
		[XmlAttribute] public string Launcher;
		[XmlAttribute] public string AddOnPath;
		[XmlAttribute] public int ProfilerAddOnId;
		[XmlAttribute] public DateTime Modified;
		[XmlAttribute] public string InitialInclusion;
		[XmlAttribute] public string ExtraInclude;
		[XmlAttribute] public string SettingsFolder;
		[XmlAttribute] public string SettingsFolderFilter;
		[XmlAttribute] public string SettingsFileFilter;
		[XmlElement("hint")] public List<HintData> Hints = new List<HintData>();
		[XmlElement("rule")] public List<RuleData> Rules = new List<RuleData>();
		[XmlElement("exclude")] public List<string> Excludes = new List<string>();
	}

	public class CategoryData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public string Parent;
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Games;
	}

	public class DependencyData
	{
		[XmlAttribute] public int AddOn;
		[XmlAttribute] public EDependencyType Type;
	}

	public class FileData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public string Name;
		[XmlAttribute] public DateTime Date;
		[XmlAttribute] public EFileType Type = EFileType.Release;
		[XmlAttribute] public EFileStatus Status = EFileStatus.Normal;
		[XmlAttribute] public bool Alternate;
		[XmlAttribute] public int AlternateFileId;
		[XmlAttribute] public bool Available = true;
		[XmlElement("dependency")] public List<DependencyData> Dependencies = new List<DependencyData>();
		public string ChangeLog;
	}

	public class AddOnData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public int Game;
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Slug;
		[XmlAttribute] public string Summary;
		[XmlAttribute] public int Rating;
		[XmlAttribute] public string Authors;
		[XmlAttribute] public string Categories;
		[XmlAttribute] public EProjectStatus Status = EProjectStatus.Normal;
		[XmlAttribute] public bool AuthorOptOut;
		/// <summary>The oldest client version whose tickets the tracker takes for this add-on (none: any).</summary>
		[XmlAttribute] public string MinClientVersion;
		public string Description;
		[XmlElement("file")] public List<FileData> Files = new List<FileData>();
	}

	public class NotificationData
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public string Title;
		[XmlAttribute] public DateTime Date;
		[XmlText] public string Message;
	}

	public class CampaignData
	{
		[XmlAttribute] public string Token;
		[XmlAttribute] public DateTime Start;
		[XmlAttribute] public DateTime End;
	}

	public class PackProject
	{
		[XmlAttribute] public int Id;
		[XmlAttribute] public int File;
	}

	public class PackData
	{
		[XmlAttribute] public string Name;
		[XmlElement("project")] public List<PackProject> Projects = new List<PackProject>();
	}

	/// <summary>Everything under stubs/data, with the module fingerprints computed by the client's own scanner.</summary>
	public class StubData
	{
		public const string StaticHost = "http://clientupdate.example/";
		public string Folder;
		public List<UserData> Users;
		public List<GameData> Games;
		public List<CategoryData> Categories;
		public List<AddOnData> AddOns;
		public List<NotificationData> Notifications;
		public List<CampaignData> Campaigns;
		public List<PackData> Packs;
		private readonly Dictionary<int, List<CScanResult>> _scans = new Dictionary<int, List<CScanResult>>();

		public static StubData Load(string folder)
		{
			var data = new StubData { Folder = Path.GetFullPath(folder) };
			data.Users = Read<UserData>(data, "users.xml", "users");
			data.Games = Read<GameData>(data, "games.xml", "games");
			data.Categories = Read<CategoryData>(data, "categories.xml", "categories");
			data.AddOns = Read<AddOnData>(data, "addons.xml", "addons");
			data.Notifications = Read<NotificationData>(data, "notifications.xml", "notifications");
			data.Campaigns = Read<CampaignData>(data, "campaigns.xml", "campaigns");
			data.Packs = Read<PackData>(data, "packs.xml", "packs");
			return data;
		}

		private static List<T> Read<T>(StubData data, string file, string root)
		{
			using (var stream = File.OpenRead(Path.Combine(data.Folder, file)))
				return (List<T>)new XmlSerializer(typeof(List<T>), new XmlRootAttribute(root)).Deserialize(stream);
		}

		public DateTime FileDate(string file)
		{
			return File.GetLastWriteTimeUtc(Path.Combine(Folder, file));
		}

		public string FileFolder(int fileId)
		{
			return Path.Combine(Path.Combine(Folder, "files"), fileId.ToString());
		}

		public IEnumerable<FileData> AllFiles { get { return AddOns.SelectMany(a => a.Files); } }

		public AddOnData AddOnOfFile(int fileId)
		{
			return AddOns.FirstOrDefault(a => a.Files.Any(f => f.Id == fileId));
		}

		private static int[] Ids(string list)
		{
			return (list ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
		}

		public CGame ToGame(GameData g)
		{
			const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
			return new CGame
			{
				ID = g.Id, Name = g.Name, ExecutableFilename = g.Executable, LauncherFilename = g.Launcher, AddOnPath = g.AddOnPath,
				ProfilerAddOnId = g.ProfilerAddOnId, DateModified = g.Modified.ToUniversalTime(),
				InitialInclusionRegex = new Regex(g.InitialInclusion, options),
				ExtraIncludeRegex = string.IsNullOrEmpty(g.ExtraInclude) ? null : new Regex(g.ExtraInclude, options),
				ExcludedPaths = g.Excludes.ToList(),
				FileParsingRules = g.Rules.Select(r => new CFileParsingRule
				{
					FileExtension = r.Extension,
					CommentStripRegex = string.IsNullOrEmpty(r.CommentStrip) ? null : new Regex(r.CommentStrip, options | RegexOptions.Singleline),
					InclusionRegex = new Regex(r.Inclusion, options)
				}).ToList(),
				GameDetectionHints = g.Hints.Select(h => new CGameDetectionHint { HintType = h.Type, HintPath = h.Path, HintKey = h.Key }).ToList(),
				AddOnSettingsStartingFolder = g.SettingsFolder, AddOnSettingsFolderFilter = g.SettingsFolderFilter, AddOnSettingsFileFilter = g.SettingsFileFilter
			};
		}

		public CCategory ToCategory(CategoryData c)
		{
			return new CCategory { Id = c.Id, ParentId = string.IsNullOrEmpty(c.Parent) ? (int?)null : int.Parse(c.Parent), Name = c.Name, GameIDs = Ids(c.Games).ToList() };
		}

		public static string DownloadUrl(AddOnData a, FileData f)
		{
			return StaticHost + "files/" + a.Id + "/" + f.Id + "/" + f.Name;
		}

		public CAddOnFile ToFile(AddOnData a, FileData f)
		{
			return new CAddOnFile
			{
				Id = f.Id, FileName = f.Name, FileDate = f.Date.ToUniversalTime(), ReleaseType = f.Type, FileStatus = f.Status,
				DownloadURL = DownloadUrl(a, f), IsAlternate = f.Alternate, AlternateFileId = f.AlternateFileId, IsAvailable = f.Available,
				Modules = Scans(f.Id).Select(s => new CAddOnModule { Foldername = s.Foldername, Fingerprint = s.Fingerprint }).ToList(),
				Dependencies = f.Dependencies.Count == 0 ? null : f.Dependencies.Select(d => new CAddOnFileDependency { AddOnId = d.AddOn, Type = d.Type }).ToList()
			};
		}

		public CAddOn ToAddOn(AddOnData a)
		{
			List<CAddOnFile> files = a.Files.Select(f => ToFile(a, f)).ToList();
			string[] authors = (a.Authors ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
			int[] categories = Ids(a.Categories);
			return new CAddOn
			{
				Id = a.Id, Name = a.Name, Summary = a.Summary, Rating = a.Rating, GameId = a.Game, Status = a.Status,
				PrimaryAuthorName = authors.FirstOrDefault(),
				Authors = authors.Select(n => new CAddOnAuthor { Name = n }).ToList(),
				Categories = Categories.Where(c => categories.Contains(c.Id)).Select(c => new CAddOnCategory { Name = c.Name }).ToList(),
				PrimaryCategoryId = categories.FirstOrDefault(),
				LatestFiles = files,
				DefaultFile = files.Where(f => f.IsAvailable && !f.IsAlternate && f.ReleaseType == EFileType.Release).OrderByDescending(f => f.FileDate).FirstOrDefault()
					?? files.OrderByDescending(f => f.FileDate).FirstOrDefault()
			};
		}

		public DateTime ChangedDate(AddOnData a)
		{
			return a.Files.Count == 0 ? DateTime.MinValue : a.Files.Max(f => f.Date.ToUniversalTime());
		}

		/// <summary>The scan of each module folder of a file, made by the client's CFingerprintManager.</summary>
		public List<CScanResult> Scans(int fileId)
		{
			lock (_scans)
			{
				List<CScanResult> scans;
				if (!_scans.TryGetValue(fileId, out scans))
					_scans[fileId] = scans = ScanFile(fileId);
				return scans;
			}
		}

		public bool IsCacheBuilt { get { lock (_scans) return _scans.Count > 0; } }

		public void ResetScans(IEnumerable<int> fileIds)
		{
			lock (_scans) foreach (int id in fileIds) _scans.Remove(id);
		}

		public void ScanAll()
		{
			foreach (FileData f in AllFiles) Scans(f.Id);
		}

		private List<CScanResult> ScanFile(int fileId)
		{
			AddOnData addon = AddOnOfFile(fileId);
			var source = new DirectoryInfo(FileFolder(fileId));
			if (addon == null || !source.Exists) return new List<CScanResult>();
			SetGames();
			// The scanner opens the lower-cased paths it lists, and Mono's file names are case-sensitive:
			// it scans a copy whose whole path is lower case.
			var folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "fenlalia-scan-" + Guid.NewGuid().ToString("N") + "/" + fileId));
			try
			{
				CopyLowerCase(source, folder);
				// The client's scanner, on a game instance whose add-on folder is this file's folder.
				var instance = (CGameInstance)FormatterServices.GetUninitializedObject(typeof(CGameInstance));
				typeof(CGameInstance).GetField("mGameTypeId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, addon.Game);
				typeof(CGameInstance).GetField("_addOnPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, folder);
				var manager = new CFingerprintManager(instance);
				return folder.GetDirectories().OrderBy(d => d.Name).Select(d => manager.ScanFolder(d))
					.Where(s => s.Status == EScanResultStatus.Success).ToList();
			}
			finally { folder.Parent.Delete(true); }
		}

		private static void CopyLowerCase(DirectoryInfo from, DirectoryInfo to)
		{
			to.Create();
			foreach (FileInfo f in from.GetFiles()) f.CopyTo(Path.Combine(to.FullName, f.Name.ToLowerInvariant()));
			foreach (DirectoryInfo d in from.GetDirectories()) CopyLowerCase(d, new DirectoryInfo(Path.Combine(to.FullName, d.Name.ToLowerInvariant())));
		}

		private bool _gamesSet;

		private void SetGames()
		{
			if (_gamesSet) return;
			List<CGame> games = CGameDatabase.Instance.Games;
			games.Clear();
			games.AddRange(Games.Select(ToGame));
			_gamesSet = true;
		}
	}
}
