/*
 * Extension methods that inspect and act on an installed add-on by walking the modules of its
 * InstalledFile, resolving module folders against the owning game instance's AddOnPath. The
 * validity and working-copy checks stop with true at the first module that matches. Deletion,
 * saved-variable removal and backup go through every module. The dependency queries scan the game
 * instance's InstalledAddOns to find add-ons that depend on this one, or dependencies used by no
 * more than one add-on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common.Utilities;

namespace Dratavo.FenlaLia.Common
{
  public static class CInstalledAddOnExtension
  {
    public static void Uninstall( this CInstalledAddOn addon, bool suppressTransaction )
    {
      // Passes suppressTransaction through to the game instance by Id and fixes the other two
      // flags at true and false.
      addon.GameInstance.UninstallAddOn( addon.Id, suppressTransaction, true, false );
    }

    /// <summary>
    /// Checks whether the Addon is a valid install, returning false if there are zero modules
    /// or if all modules fail the ExistsOnDisk check.
    /// </summary>
    /// <returns></returns>
    public static bool IsValidInstall( this CInstalledAddOn addon )
    {
      if( addon.InstalledFile.Modules == null || addon.InstalledFile.Modules.Count == 0 )
      {
        Logger.Log( "CInstalledAddOnExtension - Found addon with no module data! ID: {0}", ELogLevel.Error, addon.Id );
        return false;
      }
      string addonPath = addon.GameInstance.AddOnPath.FullName;

      foreach( CAddOnModule module in addon.InstalledFile.Modules )
      {
        // The first module found on disk ends the loop, so with three modules where only the
        // second exists the result is true and the third is never checked.
        if( module.ExistsOnDisk( addonPath ) )
          return true;
      }
      return false;
    }

    /// <summary>
    /// The root path comes from the caller, not from the game instance, and an empty module list
    /// gives false.
    /// </summary>
    public static bool IsWorkingCopy( this CInstalledAddOn addon, string rootPath )
    {
      foreach( CAddOnModule module in addon.InstalledFile.Modules )
      {
        if( module.IsWorkingCopy( rootPath ) )
          return true;
      }
      return false;
    }

    public static void DeleteModules( this CInstalledAddOn addon, bool quickDelete )
    {
      string addonPath = addon.GameInstance.AddOnPath.FullName;

      foreach( CAddOnModule module in addon.InstalledFile.Modules )
      {
        // An exception from one module ends the loop, so the modules after it are left in place.
        module.Delete( addonPath, quickDelete );
      }
    }

    /// <summary>
    /// Delete SavedVariables for the current CInstalledAddOn
    /// </summary>
    /// <returns>true on success; false otherwise</returns>
    public static bool DeleteSavedVariables( this CInstalledAddOn addon )
    {
      CGameInstance gameInstance = addon.GameInstance;
      CGame game = gameInstance.Game;
      bool success = true;

      foreach( CAddOnModule module in addon.InstalledFile.Modules )
      {
        // Each module is wrapped on its own, so a failure is logged and clears success while the
        // rest still run; if the first of two modules fails, the second is still processed and the
        // result is false.
        try
        {
          module.DeleteSavedVariables( game, gameInstance.InstallPath );
        }
        catch( Exception ex )
        {
          success = false;
          Logger.Log( "CInstalledAddonExtension - DeleteSavedVariables Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails() );
        }
      }

      return success;
    }

    public static string BackupFiles( this CInstalledAddOn addon )
    {
      if( addon.InstalledFile == null )
        throw new Exception( "Installed file cannot be null" );
      if( addon.InstalledFile.Modules == null )
        throw new Exception( "Installed file modules cannot be null" );

      // Each call makes a fresh folder under the temp path, named by a unique number, and each
      // module folder is copied beneath it under its own name.
      string backupPath = Path.Combine( CUtility.TempPath, CUtility.UniqueNumber.ToString() );

      foreach( CAddOnModule addonModule in addon.InstalledFile.Modules )
      {
        string source = Path.Combine( addon.GameInstance.AddOnPath.FullName, addonModule.Foldername );

        // Module folders that are missing are skipped, so if none exist the returned path is never
        // created.
        if( Directory.Exists( source ) )
        {
          // Since ignoreExceptions is false, a failed copy propagates and leaves a partial backup
          // behind.
          CFileUtility.CopyFolder( source, backupPath + Path.DirectorySeparatorChar + addonModule.Foldername, false );
        }
      }
      return backupPath;
    }

    /// <summary>
    /// Returns a count of addon packages which depends on this addon
    /// </summary>
    /// <param name="addon"></param>
    /// <returns></returns>
    public static int ParentDependencyCount( this CInstalledAddOn addon )
    {
      // An add-on counts once, even if it lists this Id more than once, because Exists only asks
      // whether a match is present; add-ons with null Dependencies are skipped.
      return addon.GameInstance.InstalledAddOns.Where( ( m ) =>
          m.InstalledFile.Dependencies != null && m.InstalledFile.Dependencies.Exists( ( p ) =>
            p.AddOnId == addon.Id && p.IsAcceptable( m.InstalledFile )
          )
      ).Count();
    }

    /// <summary>
    /// Returns a list of addon package names which depend on this package
    /// </summary>
    /// <param name="addon"></param>
    /// <returns></returns>
    public static IEnumerable<string> ParentDependencyList( this CInstalledAddOn addon )
    {
      // Uses the same filter as ParentDependencyCount, so the list length equals that count.
      return addon.GameInstance.InstalledAddOns.Where( ( m ) =>
          m.InstalledFile.Dependencies != null && m.InstalledFile.Dependencies.Exists( ( p ) =>
            p.AddOnId == addon.Id && p.IsAcceptable( m.InstalledFile )
          )
      ).OrderBy( m => m.Name ).Select( m => m.Name ).ToList();
    }

    public static IEnumerable<string> ExclusiveChildDependencyList( this CInstalledAddOn addon )
    {
      // Returns null, not an empty list, when this add-on has no dependencies, so callers must
      // check for null.
      if( addon.InstalledFile.Dependencies == null || addon.InstalledFile.Dependencies.Count == 0 )
        return null;

      CObservableAddOnList installedAddons = addon.GameInstance.InstalledAddOns;

      // The join drops dependencies that are not installed; the rest are kept only if the entry
      // accepts this add-on's file and its GetRefCount over the installed add-ons is at most one.
      return ( from m in installedAddons
               join n in addon.InstalledFile.Dependencies on m.Id equals n.AddOnId
               select new { m, n } )
               .Where( a => a.n.IsAcceptable( addon.InstalledFile ) && a.n.GetRefCount( installedAddons ) <= 1 )
               .OrderBy( a => a.m.Name )
               .Select( a => a.m.Name )
               .ToList();
    }
  }
}
