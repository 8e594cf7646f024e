/*
 * Compares two items for sorting by a list of attributes, each with its own direction and
 * comparison type, taken from three parallel arrays indexed together. The first attribute whose
 * comparison is non-zero decides the order, and later attributes only break ties.
 */
using System;

namespace MelmeTro.FeedOps
{
	/// <summary>
	/// Sorts MIROREL items based on item attributes.
	/// 
	/// Supports multi-sorting based on different attributes and
	/// different sorting criteria.
	/// 
	/// Based on the .NET IComparer interface to compare objects
	/// using the .NET Sort method.
	/// </summary>
	public class MIRORELItemSorter : System.Collections.IComparer
	{
		
		/// <summary>
		/// Comparison types held in the types array; any other value leaves the result for that
		/// attribute at zero, so the next attribute decides.
		/// </summary>
		public const  int DATE = 1;
		public const  int TEXT_CASE_SENSITIVE = 2;
		public const  int TEXT_CASE_INSENSITIVE = 3;
		public const  int NUMBER = 4;
		
		private String[] attributeNames;
		private bool[] sortAscending = null;
		private int[] types = null;
		
		/// <summary>
		/// The three arrays are read index by index, so sortAscending and types must be at least as
		/// long as attributeNames.
		/// </summary>
		public MIRORELItemSorter(String[] attributeNames, bool[] sortAscending, int[] types)
		{
			this.attributeNames = attributeNames;
			this.sortAscending = sortAscending;
			this.types = types;
		}
		public int  Compare(Object x, Object y)
		{
			try
			{
				return CompareItems(x, y);
			}
			catch (MIRORELException)
			{
				// A MIRORELException raised while comparing makes x sort before y.
				return - 1;
			}
		}
		
		private int  CompareItems(Object x, Object y)
		{
			int result = 0;
			if (x != null && y != null)
			{
				for (int i = 0; i < attributeNames.Length; i++)
				{
					String xVal = ((MIRORELItem) x).GetAttr(attributeNames[i]);
					String yVal = ((MIRORELItem) y).GetAttr(attributeNames[i]);
					
					if (xVal != null && yVal != null)
					{
						switch (types[i])
						{
							
							// Values that parse as dates sort after values that do not, and two
							// unparseable values compare equal; for example, a parseable value
							// against 'n/a' gives 1 before any direction flip.
							case DATE: 
								System.DateTime xDate, yDate;
								bool xIsDate = System.DateTime.TryParse(xVal, out xDate);
								bool yIsDate = System.DateTime.TryParse(yVal, out yDate);
                                if (xIsDate && yIsDate)
								    result = System.DateTime.Compare(xDate, yDate);
                                else if (!xIsDate && !yIsDate)
                                    result = 0;
                                else
                                    result = (xIsDate) ? 1 : -1;
								
								break;
							
							case TEXT_CASE_SENSITIVE: 
								result = String.Compare(xVal.ToString(), yVal.ToString());
								break;
							
							case TEXT_CASE_INSENSITIVE: 
								// Both values are lower-cased before the compare, so 'Apple' and
								// 'apple' compare equal.
								result = String.Compare(xVal.ToLower().ToString(), yVal.ToLower().ToString());
								break;
							
							// The same rule as for dates applies: numbers sort after non-numbers,
							// so '3.5' against 'abc' gives 1, while '2' against '10' gives -1
							// numerically, unlike text order.
							case NUMBER: 
								float xNumber, yNumber;

                                bool xIsNumber = float.TryParse(xVal, out xNumber);
                                bool yIsNumber = float.TryParse(yVal, out yNumber);

                                if(xIsNumber && yIsNumber)
								{
									if (xNumber > yNumber)
										result = 1;
									else if (xNumber == yNumber)
										result = 0;
									else
										result = - 1;
								}
                                else if(!xIsNumber && !yIsNumber)
									result = 0;
								else
									result = (xIsNumber) ? 1: -1;

								break;
						}
					}
					else
					{
						// A missing attribute value sorts before a present one, and this order is
						// also flipped when the attribute is descending.
						if (xVal == null && yVal == null)
							result = 0;
						else
							result = (xVal == null) ? - 1 : 1;
					}
					// Direction is applied per attribute after its result is computed; for
					// example, -1 on a descending attribute becomes 1.
					if (!sortAscending[i])
						result = result * - 1;
					if (result != 0)
						break;
				}
			}
			else
			{
				// A null item sorts first whatever the direction flags are, because this branch
				// never enters the attribute loop.
				if (x == null && y == null)
					result = 0;
				else
					result = (x == null) ? - 1 : 1;
			}
			return result;
		}
	}

}
