using System.Data.Common;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  /// The handlers of ExcelDataAdapter's RowUpdating and RowUpdated events.
  /// </summary>
  public delegate void RowUpdatingEventHandler(object sender, RowUpdatingEventArgs e);

  public delegate void RowUpdatedEventHandler(object sender, RowUpdatedEventArgs e);
}
