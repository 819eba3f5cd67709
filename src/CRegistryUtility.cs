/*
 * Copies a registry key's values, and optionally all of its subkeys, into a new subkey of the same
 * parent, keeping each value's kind; a rename is that copy followed by deleting the source tree.
 * Both public methods return true whenever they return, so failures show up only as exceptions.
 */
using Microsoft.Win32;

namespace Dratavo.FenlaLia.Common {
	public static class CRegistryUtility {
		public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName) {
			// Copying first means the source is deleted only after the copy finishes without
			// throwing.
			CopyKey(parentKey, subKeyName, newSubKeyName, true);
			parentKey.DeleteSubKeyTree(subKeyName);
			return true;
		}

		public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName, bool isRecursive) {
			RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);
			// OpenSubKey returns null for a missing source key, and the copy then throws on it.
			RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);
			RecurseCopyKey(sourceKey, destinationKey, isRecursive);
			return true;
		}

		private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey, bool isRecursive) {
			//copy all the values
			foreach (string valueName in sourceKey.GetValueNames()) {
				object objValue = sourceKey.GetValue(valueName);
				RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
				destinationKey.SetValue(valueName, objValue, valKind);
			}

			//process the sub keys if requested
			if (isRecursive) {
				foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames()) {
					RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
					// CreateSubKey opens a destination subkey that already exists, so values
					// already there are either overwritten or kept alongside the copied ones.
					RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
					RecurseCopyKey(sourceSubKey, destSubKey, isRecursive);
				}
			}
		}
	}
}
