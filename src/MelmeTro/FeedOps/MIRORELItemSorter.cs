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
		
		public const  int DATE = 1;
		public const  int TEXT_CASE_SENSITIVE = 2;
		public const  int TEXT_CASE_INSENSITIVE = 3;
		public const  int NUMBER = 4;
		
		private String[] elems;
		private bool[] sortAscending = null;
		private int[] types = null;
		
		public MIRORELItemSorter(String[] elem, bool[] sortAscending, int[] type)
		{
			this.elems = elem;
			this.sortAscending = sortAscending;
			this.types = type;
		}
		public int  Compare(Object x, Object y)
		{
			try
			{
				return compare(x, y);
			}
			catch (MIRORELException)
			{
				return - 1;
			}
		}
		
		private int  compare(Object x, Object y)
		{
			int result = 0;
			if (x != null && y != null)
			{
				for (int i = 0; i < elems.Length; i++)
				{
					String xVal = ((MIRORELItem) x).GetAttr(elems[i]);
					String yVal = ((MIRORELItem) y).GetAttr(elems[i]);
					
					if (xVal != null && yVal != null)
					{
						switch (types[i])
						{
							
							case DATE: 
								System.DateTime d1, d2;
								bool isxDate = System.DateTime.TryParse(xVal, out d1);
								bool isyDate = System.DateTime.TryParse(yVal, out d2);
                                if (isxDate && isyDate)
								    result = System.DateTime.Compare(d1, d2);
                                else if (!isxDate && !isyDate)
                                    result = 0;
                                else
                                    result = (isxDate) ? 1 : -1;
								
								break;
							
							case TEXT_CASE_SENSITIVE: 
								result = String.Compare(xVal.ToString(), yVal.ToString());
								break;
							
							case TEXT_CASE_INSENSITIVE: 
								result = String.Compare(xVal.ToLower().ToString(), yVal.ToLower().ToString());
								break;
							
							case NUMBER: 
								float fx, fy;

                                bool isx = float.TryParse(xVal, out fx);
                                bool isy = float.TryParse(yVal, out fy);

                                if(isx && isy)
								{
									if (fx > fy)
										result = 1;
									else if (fx == fy)
										result = 0;
									else
										result = - 1;
								}
                                else if(!isx && !isy)
									result = 0;
								else
									result = (isx) ? 1: -1;

								break;
						}
					}
					else
					{
						if (xVal == null && yVal == null)
							result = 0;
						else
							result = (xVal == null) ? - 1 : 1;
					}
					if (!sortAscending[i])
						result = result * - 1;
					if (result != 0)
						break;
				}
			}
			else
			{
				if (x == null && y == null)
					result = 0;
				else
					result = (x == null) ? - 1 : 1;
			}
			return result;
		}
	}

}
