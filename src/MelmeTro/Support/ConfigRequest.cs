/*
 * Splits a configuration text at its first '=' into a trimmed name and, when one is present, a
 * trimmed value.
 */
using System;

namespace MelmeTro.Support
{
    /// <summary>
    /// One ExcelConnection.Config text: "Name" asks for a setting, "Name=Value" sets it.
    /// </summary>
    internal sealed class ConfigRequest
    {
        private string name;
        private string value;

        public ConfigRequest(string text)
        {
            int equals = text.IndexOf('=');
            name = (equals < 0 ? text : text.Substring(0, equals)).Trim();
            // Only the first '=' splits, so the value may itself contain '='. "Name=" gives an
            // empty value and counts as a set, not a get.
            value = equals < 0 ? null : text.Substring(equals + 1).Trim();
        }

        public bool Matches(string setting) { return StringUtil.EqualsIgnoreCase(name, setting); }

        public bool IsGet() { return value == null; }

        /// <summary>
        /// Throws on a get request, whose value is null, and on text that is not an integer.
        /// </summary>
        public int GetIntValue() { return int.Parse(value); }

        public bool GetBoolValue() { return MIRORELUtils.GetAsBool(value); }
    }
}
