// TEMPORARY (the lead's Aliases.cs holds these at merge): StringList is 002's ValueList.
global using StringList = SqlQueryBuilder.ValueList;

namespace SqlQueryBuilder
{
    public partial class ValueList
    {
        public int Pc() { return Count; }

        public object Pc(int index) { return this[index]; }

        public object Get(int index) { return this[index]; }
    }
}
