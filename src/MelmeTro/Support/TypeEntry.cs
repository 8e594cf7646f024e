/*
 * Describes one type found in a connector assembly; its info XML is InlineInfo when set, otherwise
 * the result of calling the public Info method on a new instance of ImplementationType.
 */
using System;

namespace MelmeTro.Support
{
    internal struct TypeEntry
    {
        public string Description;
        public string Name;
        public string TypeName;
        public int ShortNameLength;
        public Type ImplementationType;
        public string InlineInfo;

        public string ResolveInfoXml()
        {
            object instance;
            string info;

            if (InlineInfo == null)
            {
                instance = Activator.CreateInstance(ImplementationType);
                info = (string)ImplementationType.GetMethod("Info").Invoke(instance, null);
            }
            else
                info = InlineInfo;

            return info;
        }
    }
}
