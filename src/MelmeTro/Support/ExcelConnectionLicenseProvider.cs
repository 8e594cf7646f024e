/*
 * Decides the license for an ExcelConnection. In runtime mode it uses a saved key from the context
 * and copies it onto the connection; otherwise it asks LicenseKeyStore for a key and saves that
 * key in the context.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Data.MelmeTro.Excel;

namespace MelmeTro.Support
{
  internal sealed class ExcelConnectionLicenseProvider : LicenseProvider
  {
    /// <summary>Get the current license for the specified type.</summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
      int licenseType = 0;
      ExcelLicense license = null;
  
      // Test SavedLicenseKey
      if ( context == null )
      {
        // No context means no license.
        return null;
      } 
      else 
      {
        if ( context.UsageMode == LicenseUsageMode.Runtime ) 
        {
          string savedLicenseKey = context.GetSavedLicenseKey(type, null);
          if ( savedLicenseKey != null ) 
          {
            // The key is encoded with the default code page, followed by a trailing NUL byte.
            license = new ExcelLicense(Encoding.Default.GetBytes ( savedLicenseKey + "\0" ));
            ((ExcelConnection)instance).RuntimeLicense = savedLicenseKey;
          }
          if ( license != null ) 
            return license;
        }
        if ( license == null ) 
        {
          string RTKeyValue = null;
          try
          {
            RTKeyValue = LicenseKeyStore.Y(14, type, ref licenseType);
          } 
          catch ( Exception )
          {
          }
          if ( RTKeyValue != null ) 
          {
            // Stores the key so that later lookups in this context find it.
            context.SetSavedLicenseKey(type, RTKeyValue);
          }
        }
      }
  
      return new ExcelLicense(null);
    }

  }
}
