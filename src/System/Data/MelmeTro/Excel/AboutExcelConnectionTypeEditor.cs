/*
 * Property-grid editor behind the About property of ExcelConnection and ExcelDataAdapter; editing
 * opens the base class dialog, passing 0 along with the context, provider and value.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  [ComVisible(false)]
  public class AboutExcelConnectionTypeEditor : ComponentTypeEditorBase
  {
    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
      return ShowEditorDialog(0, context, provider, value);
    }
  }
}
