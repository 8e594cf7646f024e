/*
 * Supplies license keys to the .NET licensing system by deserializing a .licenses resource into a
 * table keyed by assembly-qualified type name. The resource is found either through the app
 * domain's license file or among an assembly's manifest resources. GetSavedLicenseKey loads that
 * table on its first call and answers later calls from it. LoadLicenseEntries fills the table only
 * when the stored header name matches, and a nested binder limits which types deserialization may
 * create. The two event-args classes at the end carry row update data for ExcelDataAdapter.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.Data.MelmeTro.Excel;

namespace MelmeTro.Support
{
  /// <summary> Implements a <see cref="LicenseContext"/> that reads saved license keys from .licenses resources.</summary>
  internal sealed class EmbeddedLicenseContext : LicenseContext
  {
    /// <summary>
    /// Null until the first lookup; afterwards it holds the table from a .licenses resource, or an
    /// empty table when none matched, so the search runs once.
    /// </summary>
    internal Hashtable savedLicenseKeys;

    /// <summary>Gets the saved license key for the specified type.</summary>
    /// <returns>The license key associated with <paramref name="type"/> type, or <see langword="null"/> if a license key is not stored in this <see cref="EmbeddedLicenseContext"/>.</returns>
    public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
    {
      if ( this.savedLicenseKeys == null ) {
        Uri licenseFileUri = null;
        // The app domain's license file is considered only when the caller passes no assembly.
        if ( resourceAssembly == null ) {
          string licenseFile = AppDomain.CurrentDomain.SetupInformation.LicenseFile;
          // Asserts file access only while ApplicationBase is read; the finally block reverts it
          // even if the read throws.
          new FileIOPermission(PermissionState.Unrestricted).Assert();
          string applicationBase;
          try {
            applicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
          }
          finally {
            FileIOPermission.RevertAssert();
          }
          if ( licenseFile != null && applicationBase != null ) {
            licenseFileUri = new Uri(new Uri(applicationBase), licenseFile);
          }
        }
        // Falls back to assembly resources only when no license file URI was built; a
        // caller-supplied resourceAssembly also lands here.
        if ( licenseFileUri == null && resourceAssembly == null ) {
          resourceAssembly = Assembly.GetEntryAssembly();
          // Without an entry assembly, scans the loaded assemblies and stops at the first one that
          // carries a matching resource.
          if ( resourceAssembly == null ) {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for ( int i = 0; i < assemblies.Length; i++ ) {
              Assembly assembly = assemblies[i];
              // Dynamic assemblies are skipped before their EscapedCodeBase is read.
              if ( assembly is AssemblyBuilder )
                continue;
              // The resource name is the assembly's file name plus ".licenses", e.g.
              // "C:\bin\App.exe" gives "App.exe.licenses"; the upper-cased "APP.EXE" is the header
              // the stream must carry.
              string fileName = new Uri(assembly.EscapedCodeBase, true).LocalPath;
              fileName = new FileInfo(fileName).Name;
              Stream stream = assembly.GetManifestResourceStream(fileName + ".licenses");
              if ( stream == null ) {
                // The exact-name lookup failed, so retry with a case-insensitive name match.
                stream = FindManifestResource(assembly, fileName + ".licenses");
              }
              if ( stream != null ) {
                LoadLicenseEntries(stream, fileName.ToUpper(CultureInfo.InvariantCulture), this);
                // Breaks after the first stream found, even if its header did not match and
                // nothing was stored.
                break;
              }
            }
          } else {
            string fileName = new Uri(resourceAssembly.EscapedCodeBase, true).LocalPath;
            fileName = new FileInfo(fileName).Name;
            String resourceName = fileName + ".licenses";
            Stream stream = resourceAssembly.GetManifestResourceStream(resourceName);
            if ( stream == null ) {
              String matchingName = null;
              CompareInfo compareInfo = (CultureInfo.InvariantCulture).CompareInfo;
              foreach ( String name in resourceAssembly.GetManifestResourceNames() ) {
                if ( compareInfo.Compare(name, resourceName, CompareOptions.IgnoreCase) == 0 ) {
                  matchingName = name;
                  break;
                }
              }
              if ( matchingName != null ) {
                stream = resourceAssembly.GetManifestResourceStream(matchingName);
              }
            }
            if ( stream != null ) {
              LoadLicenseEntries(stream, fileName.ToUpper(CultureInfo.InvariantCulture), this);
            }
          }
        }
        // A license file is read only if no table was loaded from resources.
        if ( licenseFileUri != null && savedLicenseKeys == null ) {
          Stream stream = OpenLicenseFile(licenseFileUri);
          if ( stream != null ) {
            string[] segments = licenseFileUri.Segments;
            string lastSegment = segments[segments.Length - 1];
            // Drops the last extension from the final URI segment, e.g. "app.exe.licenses" becomes
            // "app.exe" and then "APP.EXE".
            string baseName = lastSegment.Substring(0, lastSegment.LastIndexOf("."));
            LoadLicenseEntries(stream, baseName.ToUpper(CultureInfo.InvariantCulture), this);
          }
        }
        // An empty table marks the lookup as done, so later missing keys return null without
        // searching again.
        if ( savedLicenseKeys == null ) {
          savedLicenseKeys = new Hashtable();
        }
      }

      // Hashtable's indexer yields null for an absent key, which becomes the null result.
      string licenseKey = (string)savedLicenseKeys[type.AssemblyQualifiedName];
      return licenseKey;
    }

    /// <summary>
    /// Uses the first resource name that equals resourceName ignoring case; with no match it asks
    /// for the name as given, which yields null if that resource is absent.
    /// </summary>
    private Stream FindManifestResource(Assembly assembly, string resourceName) {
      CompareInfo compareInfo = (CultureInfo.InvariantCulture).CompareInfo;
      foreach ( String name in assembly.GetManifestResourceNames() ) {
        if ( compareInfo.Compare(name, resourceName, CompareOptions.IgnoreCase) == 0 ) {
          resourceName = name;
          break;
        }
      }
      Stream stream = assembly.GetManifestResourceStream(resourceName);
      return stream;
    }

    /// <summary>
    /// Expects an Object[] whose first element is a string equal to key and whose second is the
    /// Hashtable of keys; any other graph leaves the context's table unchanged.
    /// </summary>
    internal void LoadLicenseEntries(Stream stream, string key, EmbeddedLicenseContext context) {
      IFormatter formatter = new BinaryFormatter();
      formatter.Binder = new LicenseEntriesBinder();
      // Restricts and then asserts the serialization permission around Deserialize; the finally
      // block reverts the assert first and then the restriction.
      new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).PermitOnly();
      new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).Assert();
      Object graph;
      try {
        graph = formatter.Deserialize(stream);
      }
      finally {
        CodeAccessPermission.RevertAssert();
        CodeAccessPermission.RevertPermitOnly();
      }
      if ( graph is Object[] ) {
        Object[] entries = (Object[])graph;
        if ( entries[0] is String && ((String)entries[0] == key) ) {
          context.savedLicenseKeys = (Hashtable)entries[1];
        }
      }
    }

    /// <summary>
    /// Opens the URI through WebClient, which also reads file URIs; any exception yields null.
    /// </summary>
    private static Stream OpenLicenseFile(Uri licenseFileUri) {
      Stream stream = null;
      PermissionSet permissions = new PermissionSet(PermissionState.Unrestricted);
      permissions.Assert();
      try {
        try {
          stream = new WebClient().OpenRead(licenseFileUri.ToString());
        }
        catch ( Exception ) {
        }
      }
      finally {
        System.Security.CodeAccessPermission.RevertAssert();
      }
      return stream;
    }

    private sealed class LicenseEntriesBinder : SerializationBinder
    {
      public override Type BindToType(string assemblyName, string typeName)
      {
        // Matches by full type name alone and ignores assemblyName; any other type aborts
        // deserialization with a SerializationException.
        if ( typeName == typeof(Hashtable).FullName || typeName == typeof(Object[]).FullName || typeName == typeof(String).FullName ) {
          return Type.GetType(typeName);
        }
        throw new SerializationException("Unexpected type in license resource: " + typeName);
      }
    }
  }
  
  internal sealed class ExcelRowUpdatingEventArgs : RowUpdatingEventArgs
  {
    public ExcelRowUpdatingEventArgs(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(dataRow, command, statementType, tableMapping) {}
  }

  internal sealed class ExcelRowUpdatedEventArgs : RowUpdatedEventArgs
  {
    public ExcelRowUpdatedEventArgs(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(dataRow, command, statementType, tableMapping) {}
  }
}
