// Stand-in for the vendor's licence object, which is not shipped: it only carries the key it was
// made with (NUL-terminated bytes, or null) and checks nothing.
using System.ComponentModel;
using System.Text;

namespace MelmeTro.Support
{
    public class ExcelLicense : License
    {
        private byte[] key;

        public ExcelLicense(byte[] key)
        {
            this.key = key;
        }

        public override string LicenseKey { get { return key == null ? "" : Encoding.Default.GetString(key).TrimEnd('\0'); } }

        public override void Dispose() { }
    }
}
