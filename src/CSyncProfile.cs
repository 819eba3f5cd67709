using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.ClientService.Models;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Only the preferences, instance id, sync profile id, last sync date and settings profile are
	/// serialized; after deserializing, call Initialize to rebuild the lock, queue and flags.
	/// </summary>
	[Serializable]
	public class CSyncProfile :
		INotifyPropertyChanged
	{
		#region INotifyPropertyChanged
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged( string name )
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if ( null != handler )
			{
				handler( this, new PropertyChangedEventArgs( name ) );
			}
		}
		#endregion

		[NonSerialized]
		private List< CSyncTransaction >	_transactions;
		
		[NonSerialized]
		private CGameInstance				_gameInstance;

		[NonSerialized]
		private Boolean						_isSavingTransactions;

		[NonSerialized]
		private Object						_transactionLock = new Object();

		[NonSerialized]
		private Boolean?					_isBackupIdle;

		Boolean								mPreferenceEnabled;
		Boolean								mPreferenceAutoSync = true;
		/// <summary>
		/// Nullable so that a deserialized profile that never stored the value reads as false
		/// through the property.
		/// </summary>
		Boolean?							mPreferenceAutoDelete = false;
		Boolean?							mPreferenceBackupSavedVariables = false;
		
		Int32								mGameInstanceId;
		Int32								mSyncProfileID;
		DateTime							mLastSyncDate = DateTime.MinValue;
		
		CAddOnSettingsProfile				mSavedVariablesProfile;

		public CSyncProfile()
		{
			Initialize();
		}

		public CSyncProfile( Int32 instanceId )
			: this()
		{
			mGameInstanceId = instanceId;
		}

		/// <summary>
		/// Sets the defaults for the non-serialized state
		/// </summary>
		public void Initialize()
		{
			// Replacing the lock and the list drops any queued transactions, so calling this on a
			// live profile discards unsent changes.
			_transactionLock = new Object();
			_isBackupIdle = true;
			_isSavingTransactions = false;
			_transactions = new List< CSyncTransaction >();
		}

		/// <summary>
		/// Gets the settings profile that this synced profile is attached to
		/// </summary>
		public CAddOnSettingsProfile AddonSettingsProfile
		{
			get
			{
				// Created lazily and only once a sync profile id is known; it stays null while the
				// profile is not in a group.
				if ( mSyncProfileID > 0 && null == mSavedVariablesProfile )
				{
					mSavedVariablesProfile = new CAddOnSettingsProfile( GameInstanceId, mSyncProfileID );
				}

				return mSavedVariablesProfile;
			}
		}

		/// <summary>
		/// Gets or sets the local game instance id
		/// </summary>
		public Int32 GameInstanceId
		{
			get { return mGameInstanceId; }
			set { mGameInstanceId = value; }
		}
		
		/// <summary>
		/// Gets all transactions that need to be saved
		/// </summary>
		public List< CSyncTransaction > Transactions
		{
			get
			{
				if ( null == _transactions )
				{
					_transactions = new List< CSyncTransaction >();
				}

				return _transactions;
			}
		}

		/// <summary>
		/// Gets the local game instance
		/// </summary>
		public CGameInstance GameInstance
		{
			get
			{
				if ( null == _gameInstance )
				{
					_gameInstance = CGameInstanceDatabase.Instance.GetGameInstance( mGameInstanceId );
				}
				
				return _gameInstance;
			}
		}

		/// <summary>
		/// Gets wheter or not AddonSync is enabled for this profile
		/// </summary>
		public Boolean IsReady
		{
			get { return IsConfigured && PreferenceEnabled && BaseSingleton< CServiceProxy >.Instance.IsPremium; }
		}
		
		/// <summary>
		/// Gets a boolean that determines whether or not this profile has been configured for AddonSync
		/// </summary>
		public Boolean IsConfigured
		{
			get { return null != SyncedGameInstance; }
		}

		/// <summary>
		/// Gets whether the AddonSync preference is enabled
		/// </summary>
		public Boolean PreferenceEnabled
		{
			get { return mPreferenceEnabled; }
			set
			{
				if ( mPreferenceEnabled != value )
				{
					mPreferenceEnabled = value;
					OnPropertyChanged( "PreferenceEnabled" );
				}
			}
		}

		/// <summary>
		/// Gets and sets whether AddonSync should auto-delete
		/// </summary>
		public Boolean PreferenceAutoDelete
		{
			get
			{
				if ( !mPreferenceAutoDelete.HasValue )
				{
					mPreferenceAutoDelete = false;
				}

				return mPreferenceAutoDelete.Value;
			}
			set
			{
				// The HasValue test makes the first assignment on a null field raise
				// PropertyChanged even when the value equals the default.
				if ( mPreferenceAutoDelete != value || !mPreferenceAutoDelete.HasValue )
				{
					mPreferenceAutoDelete = value;
					OnPropertyChanged( "PreferenceAutoDelete" );
				}
			}
		}

		/// <summary>
		/// Gets and sets whether AddonSync should auto-sync at any opportunity (regardless if configured or now)
		/// </summary>
		public Boolean PreferenceAutoSync
		{
			get { return mPreferenceAutoSync; }
			set
			{
				if ( mPreferenceAutoSync != value )
				{
					mPreferenceAutoSync = value;
					OnPropertyChanged( "PreferenceAutoSync" );
				}
			}
		}
		
		/// <summary>
		/// Gets and sets whether or not the client should automatically backup SavedVariables
		/// </summary>
		public Boolean PreferenceBackupSavedVariables
		{
			get
			{
				if ( !mPreferenceBackupSavedVariables.HasValue )
				{
					mPreferenceBackupSavedVariables = false;
				}

				return mPreferenceBackupSavedVariables.Value;
			}
			set
			{
				if ( mPreferenceBackupSavedVariables != value || !mPreferenceBackupSavedVariables.HasValue )
				{
					mPreferenceBackupSavedVariables = value;
					OnPropertyChanged( "PreferenceBackupSavedVariables" );
				}
			}
		}

		/// <summary>
		/// Gets the text for last sync date
		/// </summary>
		public String DisplayLastSyncDate
		{
			get
			{
				if ( DateTime.MinValue == mLastSyncDate )
				{
					return "Never Synced";
				}

				return mLastSyncDate.ToLocalTime().ToString();
			}
		}
		

		/// <summary>
		/// Gets the text for last backup date
		/// </summary>
		public String DisplayLastBackupDate
		{
			get
			{
				if ( SyncedGameInstance == null || SyncedGameInstance.LastBackupDate == DateTime.MinValue )
				{
					return "Never Synced";
				}

				return SyncedGameInstance.LastBackupDate.ToLocalTime().ToString();
			}
		}

		/// <summary>
		/// Gets the last sync date
		/// </summary>
		public DateTime LastSyncDate
		{
			get { return mLastSyncDate; }
			set
			{
				if ( mLastSyncDate != value )
				{
					mLastSyncDate = value;
					// The display strings are derived from the date, so bindings to them need
					// their own notifications.
					OnPropertyChanged( "DisplayLastSyncDate" );
					OnPropertyChanged( "DisplayLastBackupDate" );
					OnPropertyChanged( "LastSyncDate" );
				}
			}
		}

		/// <summary>
		/// Gets the synced computers
		/// </summary>
		public List< CSyncedComputer > SyncedComputers
		{
			get
			{ 
				if ( SyncedGameInstance == null )
				{
					return null;
				}

				return SyncedGameInstance.Computers;
			}
		}

		/// <summary>
		/// Gets the current synced instance from AddOn Sync.
		/// </summary>
		public List< CSyncedGameInstance > SyncedGameInstances
		{
			get { return CSyncManager.Instance.GetSyncedGameInstancesByGame( GameInstance.GameTypeId ); }
		}

		/// <summary>
		/// Gets the current synced instance from AddOn Sync.
		/// </summary>
		public CSyncedGameInstance SyncedGameInstance
		{
			get
			{
				CSyncedGameInstance syncInstance = null;

				// A stored id is dropped when the group no longer exists or no longer lists this
				// game instance, so a stale id falls through to the search below.
				if ( mSyncProfileID > 0 )
				{
					syncInstance = CSyncManager.Instance.GetSyncedGameInstance( mSyncProfileID );

					if ( null == syncInstance || !syncInstance.Computers.Exists( p => p.InstanceGuid == GameInstance.Guid ) )
					{
						mSyncProfileID = 0;
						syncInstance = null;
					}
				}

				if ( 0 == mSyncProfileID )
				{
					// Searches by both instance Guid and this computer's id, so a group joined by
					// another computer with the same Guid is not taken as this one.
					CSyncedGameInstance syncedInstance = SyncedGameInstances.FirstOrDefault(
						p => p.Computers.Exists( c => c.InstanceGuid == GameInstance.Guid && c.ComputerID == CSyncManager.Instance.ComputerID ) );
					
					if ( null != syncedInstance )
					{
						mSyncProfileID = syncedInstance.InstanceID;
						syncInstance = syncedInstance;
					}
				}

				if ( mSyncProfileID > 0 )
				{
					// Keeps the settings profile pointed at whichever group was resolved,
					// including one found by the search.
					AddonSettingsProfile.SyncProfileID = mSyncProfileID;
				}

				return syncInstance;
			}
		}

		/// <summary>
		/// Creates a new "group" on AddOn Sync
		/// </summary>
		/// <returns>The instance that was created</returns>
		public CServiceResponse< CSyncedGameInstance > CreateGroup( String instanceName )
		{
			CServiceResponse< CSyncedGameInstance > instanceResponse = CSyncManager.Instance.CreateGroup( instanceName,
				GameInstance.GameTypeId,
				Environment.MachineName,
				GameInstance.Guid,
				GameInstance.Name );
			if ( EServiceResponseStatus.Success == instanceResponse.Status )
			{
				try
				{
					// The cache is refreshed before the id is set and the snapshot saved, so the
					// new group can be found by SyncedGameInstance.
					CSyncManager.Instance.UpdateCache( true );
					mSyncProfileID = instanceResponse.Value.InstanceID;
					SaveSnapshot();
					OnPropertyChanged( "SyncedGameInstance" );
					OnPropertyChanged( "SyncedComputers" );
					OnPropertyChanged( "IsConfigured" );
					OnPropertyChanged( "SyncedGameInstances" );
					OnPropertyChanged( "IsBackupConfigured" );
				}
				catch ( Exception ex )
				{
					Logger.Log( "CreateGroup - Failed to apply save snapshot. Details: {0}", ELogLevel.Error, ex.CompleteDetails() );
					// The group already exists on the service at this point; only the local
					// follow-up failed.
					return new CServiceResponse< CSyncedGameInstance >( EServiceResponseStatus.Fail, ex.Message );
				}
			}

			return instanceResponse;
		}

		/// <summary>
		/// Removes a computer and instance from the current AddOn Sync group
		/// </summary>
		/// <returns>An operational response</returns>
		public CServiceResponse RemoveGroup( Int32 computerID, String instanceGuid )
		{
			// Throws if this profile is not in a group, since SyncedGameInstance is then null.
			CServiceResponse serviceResponse = CSyncManager.Instance.LeaveGroup( SyncedGameInstance.InstanceID, computerID, instanceGuid );
			if ( EServiceResponseStatus.Success == serviceResponse.Status )
			{
				CSyncManager.Instance.UpdateCache( true );
				OnPropertyChanged( "SyncedComputers" );
			}
			
			return serviceResponse;
		}

		/// <summary>
		/// Joins a new "group" on AddOn Sync
		/// </summary>
		/// <returns>An operational response</returns>
		public CServiceResponse JoinGroup( Int32 instanceID, Boolean isRetry )
		{
			CServiceResponse serviceResponse = CSyncManager.Instance.JoinGroup( instanceID, Environment.MachineName,
				GameInstance.Guid, GameInstance.Name );
			// A name conflict gets exactly one retry with a fresh instance Guid; the isRetry flag
			// stops endless recursion.
			if ( !isRetry && EServiceResponseStatus.NameConflict == serviceResponse.Status )
			{
				GameInstance.ResetGuid();
				return JoinGroup( instanceID, true );
			}
			else if ( EServiceResponseStatus.Success == serviceResponse.Status )
			{
				try
				{
					CSyncManager.Instance.UpdateCache( true );
					// ApplySnapshot runs before the id is stored, so it resolves the group through
					// the search in SyncedGameInstance.
					ApplySnapshot();
					mSyncProfileID = instanceID;
					OnPropertyChanged( "SyncedGameInstance" );
					OnPropertyChanged( "SyncedComputers" );
					OnPropertyChanged( "IsConfigured" );
					OnPropertyChanged( "IsBackupConfigured" );
				}
				catch ( Exception ex )
				{
					Logger.Log( "JoinGroup - Failed to apply AddonSync snapshot. Details: {0}", ELogLevel.Error, ex.CompleteDetails() );
					return new CServiceResponse( EServiceResponseStatus.Fail, ex.Message );
				}
			}

			return serviceResponse;
		}

		/// <summary>
		/// Saves a snapshot of the addons for the current profile
		/// </summary>
		/// <returns>An operational response</returns>
		public CServiceResponse SaveSnapshot()
		{
			CServiceResponse operationResponse = CSyncManager.Instance.SaveSnapshot( mSyncProfileID, GameInstance.InstalledAddOns );
			if ( EServiceResponseStatus.Success == operationResponse.Status )
			{
				CSyncManager.Instance.UpdateCache( true );
				LastSyncDate = DateTime.UtcNow;
			}

			return operationResponse;
		}

		/// <summary>
		/// Saves all the transactions in the queue
		/// </summary>
		/// <returns>An operational response</returns>
		public CServiceResponse SaveTransactions()
		{
			// An empty queue, or a profile not ready to sync, counts as success and sends nothing.
			if ( 0 == Transactions.Count || !IsReady )
			{
				return new CServiceResponse( EServiceResponseStatus.Success );
			}

			// The flag is set and read outside the lock, so it only loosely stops overlapping
			// sends.
			if ( _isSavingTransactions )
			{
				return new CServiceResponse( EServiceResponseStatus.Success );
			}

			List< CSyncTransaction > currentTransactions = null;
			lock ( _transactionLock )
			{
				// The queue is copied and cleared under the lock so new transactions can be queued
				// while the copy is sent.
				currentTransactions = Transactions.ToList();
				Transactions.Clear();
			}

			_isSavingTransactions = true;
			CServiceResponse operationResponse = CSyncManager.Instance.SaveTransactions( mSyncProfileID, currentTransactions );
			if ( EServiceResponseStatus.Success == operationResponse.Status )
			{
				CSyncManager.Instance.UpdateCache( true );
			}
			else
			{
				lock ( _transactionLock )
				{
					// On failure the sent batch goes back to the end of the queue, after any
					// transactions added meanwhile.
					Transactions.AddRange( currentTransactions );
				}
			}
			_isSavingTransactions = false;

			return operationResponse;
		}

		/// <summary>
		/// Attempts to leave the current combination of sync profile and game instance
		/// </summary>
		/// <returns>An operational response</returns>
		public CServiceResponse LeaveGroup()
		{
			// Matches this computer by machine name, so two machines with the same name would be
			// confused; throws if not in a group.
			CSyncedComputer currentComputer = SyncedGameInstance.Computers.FirstOrDefault( p => p.ComputerName == Environment.MachineName );
			if ( null == currentComputer )
			{
				return new CServiceResponse( EServiceResponseStatus.NotFound );
			}

			CServiceResponse operationResponse = CSyncManager.Instance.LeaveGroup( mSyncProfileID, currentComputer.ComputerID, GameInstance.Guid );
			if ( EServiceResponseStatus.Success == operationResponse.Status )
			{
				CSyncManager.Instance.UpdateCache( true );
				mSyncProfileID = 0;
				OnPropertyChanged( "SyncedGameInstance" );
				OnPropertyChanged( "SyncedComputers" );
				OnPropertyChanged( "IsConfigured" );
				OnPropertyChanged( "SyncedGameInstances" );
			}

			return operationResponse;
		}

		/// <summary>
		/// Saves a transaction
		/// </summary>
		public void SaveTransaction( ESyncTransactionType type, Int32 addonID, Int32 fileID )
		{
			if ( !IsReady )
			{
				return;
			}

			lock ( _transactionLock )
			{
				Transactions.Add( new CSyncTransaction( type, addonID, fileID ) );
			}
		}

		/// <summary>
		/// Applies the snapshot remotely saved to the local AddOns
		/// </summary>
		public EAddonSyncResult ApplySnapshot()
		{
			if ( !IsReady )
			{
				return EAddonSyncResult.Failed;
			}

			// Local changes still queued must be sent first; the caller gets PreApply and nothing
			// is touched.
			if ( Transactions.Count > 0 )
			{
				return EAddonSyncResult.PreApply;
			}

			CSyncManager.Instance.UpdateCache( false );
			CSyncedGameInstance groupInfo = SyncedGameInstance;

			// Update cache
			List< Int32 > addonIDs = groupInfo.Addons.Select( p => p.AddonID ).ToList();
			CAddOnDatabase.Instance.UpdateCache( addonIDs, false );

			// auto delete stuff not needed for the snapshot as requested, if we do that.
			if ( PreferenceAutoDelete )
			{
				// Working copies and fuzzy matches are never auto-deleted.
				List< Int32 > addonsToDelete = GameInstance.InstalledAddOns.Where( p => !groupInfo.Addons.Exists( a => a.AddonID == p.Id ) && !p.IsWorkingCopy && !p.IsFuzzyMatch ).Select( p => p.Id ).ToList();
				foreach ( Int32 addonToDeleteID in addonsToDelete )
				{
					GameInstance.UninstallAddOn( addonToDeleteID, true, false, false );
				}
			}

			// find the snapshot items that currently exist
			// 2 passes are needed because either we are removing first and then checking, or checking then removing
			// and since we can't add while iterating and we don't know how many will need to be added, we do it twice
			List< CSyncedAddon > syncedAddonIntersection = groupInfo.Addons.Where( p => GameInstance.InstalledAddOns.Count( a => a.Id == p.AddonID && a.InstalledFile.Id != p.FileID && !a.IsWorkingCopy && !a.IsModified ) > 0 ).ToList();
			foreach ( CSyncedAddon snapshotAddon in syncedAddonIntersection )
			{
				CInstalledAddOn currentAddon = GameInstance.GetAddOnById( snapshotAddon.AddonID );
				CAddOnFile installFile = CAddOnDatabase.Instance.GetAddOnFileById( snapshotAddon.AddonID, snapshotAddon.FileID );
				if ( null != installFile )
				{
					// An older file of the same alternate kind is not installed; instead the local
					// file is queued as an update so the group takes the newer one.
					if ( installFile.Id < currentAddon.InstalledFile.Id && installFile.IsAlternate == currentAddon.InstalledFile.IsAlternate )
					{
						// we are downgrading a package
						SaveTransaction( ESyncTransactionType.Update, currentAddon.Id, currentAddon.InstalledFile.Id );
					}
					else
					{
						GameInstance.UpdateAddOn( snapshotAddon.AddonID, installFile, true, true );
				
					}
				}
			}

			// add addons not currently installed
			List< CSyncedAddon > syncedAddonNonIntersection = groupInfo.Addons.Where( p => GameInstance.InstalledAddOns.Count( a => a.Id == p.AddonID ) == 0 ).ToList();
			foreach ( CSyncedAddon snapshotAddon in syncedAddonNonIntersection )
			{
				CAddOnFile installFile = CAddOnDatabase.Instance.GetAddOnFileById( snapshotAddon.AddonID, snapshotAddon.FileID );
				if ( null != installFile )
				{
					GameInstance.InstallAddOn( snapshotAddon.AddonID, installFile, true, true );
				}
			}

			// Sends any downgrade transactions queued above.
			SaveTransactions();
			LastSyncDate = DateTime.UtcNow;
			return EAddonSyncResult.Success;
		}

		/// <summary>
		/// Determines whether the current instance is enabled for backups.
		/// </summary>
		public Boolean IsBackupConfigured
		{
			get
			{
				if ( null == GameInstance.Game.AddOnSettingsStartingFolder ||
					null == AddonSettingsProfile )
				{
					return false;
				}

				return true;
			}
		}
		
		/// <summary>
		/// Gets whether or not the screen resolution is different from the backup
		/// </summary>
		public Boolean ResolutionIsDifference
		{
			get
			{
				if ( null == SyncedGameInstance )
				{
					return false;
				}
				// Compares the backup's stored resolution with the primary screen; no backup
				// yields false.
				return SyncedGameInstance.LastBackupScreenHeight != SystemParameters.PrimaryScreenHeight ||
					SyncedGameInstance.LastBackupScreenWidth != SystemParameters.PrimaryScreenWidth;
			}
		}

		/// <summary>
		/// Gets if there are any backups available in the cloud
		/// </summary>
		public Boolean BackupsAvailable
		{
			get
			{
				// Reports false while a backup or restore is running so the UI cannot start a
				// restore meanwhile.
				if ( !IsBackupIdle )
				{
					return false;
				}

				if ( SyncedGameInstance == null ||
					SyncedGameInstance.LastBackupDate == DateTime.MinValue ||
					AddonSettingsProfile == null )
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Gets whether or not the backup tasks are idle on the profile
		/// </summary>
		public Boolean IsBackupIdle
		{
			get
			{
				if ( !_isBackupIdle.HasValue )
				{
					_isBackupIdle = true;
				}

				return _isBackupIdle.Value;
			}
			set
			{
				if ( _isBackupIdle != value || !_isBackupIdle.HasValue )
				{
					_isBackupIdle = value;
					OnPropertyChanged( "IsBackupIdle" );
					OnPropertyChanged( "BackupsAvailable" );
				}
			}
		}

		/// <summary>
		/// Saves a backup of the game instance if automatic backups are enabled.
		/// </summary>
		public void AutoSaveBackup()
		{
			if ( !PreferenceBackupSavedVariables )
			{
				return;
			}

			SaveBackup();
		}

		/// <summary>
		/// Saves a backup of the game instance.
		/// </summary>
		public ESaveBackupResult SaveBackup()
		{
			if ( null == AddonSettingsProfile )
			{
				return ESaveBackupResult.Failed;
			}

			// Idle is cleared for the whole call; exceptions from Backup are logged and leave the
			// result Failed.
			IsBackupIdle = false;
			ESaveBackupResult result = ESaveBackupResult.Failed;

			try
			{
				result = AddonSettingsProfile.Backup();
			}
			catch ( Exception ex )
			{
				Logger.Log( "CSyncProfiler - Error Saving Backup! Message: {0}. Stack: {1}.", ELogLevel.Error, ex.Message, ex.StackTrace );
			}

			if ( ESaveBackupResult.Success == result )
			{
				OnPropertyChanged( "DisplayLastBackupDate" );
				OnPropertyChanged( "BackupsAvailable" );
			}

			IsBackupIdle = true;
			return result;
		}

		/// <summary>
		/// Restores a backup of the game instance
		/// </summary>
		public ERestoreBackupResult RestoreBackup()
		{
			if ( null == AddonSettingsProfile )
			{ 
				return ERestoreBackupResult.Failed;
			}

			IsBackupIdle = false;
			ERestoreBackupResult result = ERestoreBackupResult.Failed;

			try
			{
				result = AddonSettingsProfile.Restore();
			}
			catch( Exception ex )
			{
				Logger.Log( "CSyncProfiler - Error Restoring Backup! Message: {0}. Stack: {1}.", ELogLevel.Error, ex.Message, ex.StackTrace );
			}
			
			IsBackupIdle = true;
			return result;
		}
	}
}
