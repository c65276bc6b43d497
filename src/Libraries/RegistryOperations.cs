/*
 * Adds RegistryKey extensions that copy a subkey, with all its values and nested subkeys, under a
 * new name, and that rename a subkey by copying it and then deleting the source tree.
 */
using Microsoft.Win32;

namespace Microsoft.Win32
{
    public static class ExtensionsCO
    {
       public static bool Rename( this RegistryKey inSource, string inSourceKey, string newSubKeyName)
       {
          Copy(inSource, inSourceKey, newSubKeyName);
          // The source tree is deleted only after Copy has run, so the new key already holds the
          // full tree.
          inSource.DeleteSubKeyTree(inSourceKey);
          return true;
       }
       // copies inSourceKey and its parameters into newKeyName
       public static bool Copy( this RegistryKey inSource, string inSourceKey, string newKeyName)
       {
          // Opened read-only; if the source is missing, Copy returns false without creating the
          // destination.
          using (RegistryKey sourcekey = inSource.OpenSubKey(inSourceKey))
          {
             if (sourcekey == null) return false;
             using (RegistryKey newkey = inSource.CreateSubKey(newKeyName))
                RecurseCopyKey(sourcekey, newkey);
          }
          return true;
       }

       static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
       {
          //copy all the values:
          foreach (string valueName in sourceKey.GetValueNames())
          {
             // DoNotExpandEnvironmentNames keeps strings such as %PATH% unexpanded, and the value
             // kind is copied too, so they stay expandable strings.
             object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
             RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
             destinationKey.SetValue(valueName, objValue, valKind);
          }

          //recursively copy the subkeys given:
          foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
          {
             using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
             using (RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
                RecurseCopyKey(sourceSubKey, destSubKey);
          }
       }
    }
}
