using System;
using MelmeTro;

namespace MelmeTro.Support {
  ///<summary>Represents an item holding key/value pairs along with a hashcode.</summary>
  internal class AttributeItem:MIRORELBasicItem {
    
    #region Constructors

    ///<summary>Creates a new item with the list of key/value pairs, along with the hashcode.</summary>
    /**
     <param name="hash">The key/value pairs of this item.</param>
     <param name="hashcodeVal">The hashcode value for this specific item.</param>
    */
    public AttributeItem(CellKindMap<string, string> hash, string hashcodeVal) {
      // The map is kept as given, not copied, so later changes by the caller show through.
      this.attributes = hash;
      this.hashCode = hashcodeVal;
      }
    internal CellKindMap<string, string> attributes;
    #endregion

    internal string hashCode = null;

    #region Methods

    ///<summary>Retrieves the value of the attribute <b>name</b>.</summary>
    /**
     <param name="name"></param>
     <returns>The string value of a particular field.</returns>
    */
    public string GetAttr(string name) {
      string val = null;
      //Handle the _hashcode
      if (name.Equals("_hashcode")) {
        val = hashCode;
        } else {
        val = attributes.Get(name); //In case the case matters.
        }
      // The lowercase retry also runs when "_hashcode" was asked for and the hash is null.
      if (val == null) {
        val = attributes.Get(name.ToLower()); //Try a second time with all lowercase.
        }
      return val;
      }

    ///<summary>Sets an attribute on this item.</summary>
    public string SetAttr(string attrName, string attrval) {
      string retVal;
      // Only names starting with "_" are stored, always in lowercase, and "_hashcode" cannot be
      // overwritten; any other name is refused with null.
      if (attrName.StartsWith("_") && !attrName.Equals("_hashcode")) {
        attributes.Put(attrName.ToLower(), attrval);
        retVal = attrval;
        } else {
        retVal = null;
        }
      return retVal;
      }

    ///<summary>Returns a list of attributes.</summary>
    public string[] ListAttrs() {
      // The array is sized from the count before enumerating, so the map must not change during
      // the loop.
      string[] names = new String[attributes.Count];
      int index = 0;
      EntryEnumerator it = attributes.Keys();
      while (it.HasMoreElements()) {
        names[index] = (String) it.NextElement();
        index++;
        }
      return names;
      }

    public string GetName() {
      return NameConstants.Connection;
      }

    #endregion
    }
}
