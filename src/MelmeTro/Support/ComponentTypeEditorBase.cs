/*
 * Base for designer property editors that open a modal dialog. ShowEditorDialog builds a small
 * fixed dialog that shows the property value as text with an OK button. It shows the dialog
 * through the designer's editor service when the provider supplies one, and as a plain modal form
 * otherwise. It then returns the value unchanged, so the dialog never alters the property.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace MelmeTro.Support
{
    /// <summary>
    /// A designer editor that opens one of the provider's dialogs for a property.
    /// </summary>
    public abstract class ComponentTypeEditorBase : UITypeEditor
    {
        /// <summary>
        /// Modal makes the property grid show a button that opens the editor.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Shows the dialog (0: About, the only one, which shows the property's text) and returns
        /// the value unchanged.
        /// </summary>
        protected object ShowEditorDialog(int dialog, ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The using block disposes the form and its controls once the dialog closes.
            using (Form form = new Form())
            {
                form.Text = "About";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                form.ClientSize = new Size(360, 100);
                Label text = new Label();
                // Convert.ToString turns a null value into an empty label.
                text.Text = Convert.ToString(value);
                text.Dock = DockStyle.Fill;
                text.TextAlign = ContentAlignment.MiddleCenter;
                Button ok = new Button();
                ok.Text = "OK";
                // Clicking OK sets the form's result, which closes the modal dialog; AcceptButton
                // lets Enter do the same.
                ok.DialogResult = DialogResult.OK;
                ok.Dock = DockStyle.Bottom;
                form.Controls.Add(text);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // The editor service parents the dialog to the designer; without a provider or
                // service, the form is shown on its own.
                IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (service != null)
                    service.ShowDialog(form);
                else
                    form.ShowDialog();
            }
            return value;
        }
    }
}
