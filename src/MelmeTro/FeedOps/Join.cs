/*
 * Joins the items of a master feed and a detail feed in the way of a relational join. Exec builds
 * a list of JoinCondition objects from the paired master:attr#, conditionop# and detail:attr#
 * inputs before any feed is fetched. It then fetches both feeds through AsyncFeedRequest, with the
 * detail feed optionally fetched on another thread. JoinItems tests every master and detail pair,
 * merges each matching pair with CreateJoinedItem, and then adds unmatched rows for outer joins.
 * The joined items are pushed in that order. ConditionHelper compares attribute values as numbers,
 * dates or strings, keeping a cache of parsed values that lasts for the whole join.
 */
namespace MelmeTro.FeedOps
{
	using MelmeTro.Support;

	/// <summary>
	/// Provides a join operation for two feeds.
	/// </summary>
	public class Join : FeedOp, MIRORELOperation
	{
		/// <summary>
		/// Describe the usage of this operation.
		/// </summary>
		/// <returns>XML string describing the available options in the service.</returns>
		public string Info()
		{
			return "<mirorel:info desc='Joins the items of the feeds.'>" +
				Core.FEEDNS + connectionInputDef +
				PROXY_INFO +
				NO_LOCAL +
			PARALLEL_SWITCH +
			"<input name='master' desc='The url of the master feed to use for join.' required='true'/>" +
				"<input name='detail' desc='The url of the detail feed to use for join.' required='true'/>" +
				"<input name='jointype' desc='The join type to use for join.' " +
				"values='Cross Join, Inner Join, Left Outer Join, Right Outer Join, Full Outer Join' default='Cross Join' " +
				"required='true' />" +
				"<input name='master:attr#' desc='The attribute name of the master feed used in the join condition.'/>" +
				"<input name='conditionop#' desc='The operator to use for the join condition.' values='=,<>,>,<,>=,<=' default='=' />" +
				"<input name='detail:attr#' desc='The attribute name of the detail feed used in the join condition.' />" +
				"<output name='*:*' desc='Attributes from the feeds specified. If an attribute exists in both the master and the " +
				"detail feed, the attribue from the detail feed will use appear with _detail suffix appended to the attribute name.'/>" +
				"</mirorel:info>";
		}

		/// <summary>
		/// Perform the join of items of the feeds.
		/// </summary>
		/// <param name="ctx">A context interface.</param>
		public void Exec(MIRORELContext ctx)
		{
			// When true, the detail feed is fetched on another thread while the master feed is
			// fetched on this one.
			bool parallel = MIRORELUtils.GetAsBool(ctx.GetInput("parallel"));

			if (!FeedHelper.IsInPushMode())
				FeedHelper.Init(ctx, null);

			string masterFeed = ctx.GetInput("master");
			string detailFeed = ctx.GetInput("detail");

			// The prefix picks the per-feed user, password and auth inputs that Invoke reads.
			AsyncFeedRequest master = new AsyncFeedRequest(ctx, masterFeed, "master:");
			AsyncFeedRequest detail = new AsyncFeedRequest(ctx, detailFeed, "detail:");

			// Lower-casing lets "Inner Join" match the lower-case constants below. A value
			// matching none of them needs conditions like an inner join and adds no outer rows,
			// because only cross skips conditions and only the outer names add rows.
			joinType = ctx.GetInput("jointype").ToLower();

			// Runs before any fetch or nolocal check, so mismatched or invalid conditions fail
			// before any network access.
			ProcessJoin(joinType, opList, ctx);

			if (MIRORELUtils.GetAsBool(ctx.GetInput("nolocal")))
				FeedOp.CheckLocalAccess(new string[]{masterFeed, detailFeed});
			if (parallel)
				FeedOp.StartParallel(detail);
			else
				detail.Invoke();
			master.Invoke();

			if (parallel) 
			{
				// Detail items are read only after the worker signals DoneEvent. An exception
				// stored by the worker is rethrown as a feed:join exception that carries its
				// message.
				detail.DoneEvent.WaitOne();
				if (detail.LastException !=null) 
				{
					throw ConditionHelper.CreateExceptionFrom(detail.LastException);
				}
			}

			// Both feeds are fully collected by this point, so JoinItems works only on in-memory
			// lists.
			StringList joined = JoinItems(master.Items,detail.Items,joinType,opList,ctx);
			for (int i=0; i<joined.Count; i++)
			{
				ctx.GetOutputItem().CopyFrom((MIRORELItem)joined.Get(i));
				ctx.PushItem();
			}
		}

		/// <summary>
		/// Filled by ProcessJoin and read by CheckJoinCondition for every pair.
		/// </summary>
		private StringList opList = new StringList(); // Join operator metadata
		private string joinType = cross;

		/// <summary>
		/// Per-feed connection inputs; AsyncFeedRequest.Invoke reads the user, password and auth
		/// ones through its prefix.
		/// </summary>
		private static string connectionInputDef = 
			"<input name='master:user' desc='The user requesting authentication to use for get the master feed.'/>" +
			"<input name='master:password' desc='The password to use for authentication.'/>" +
			"<input name='master:auth' desc='The authentication scheme to use.' values='basic,digest'/>" +
			"<input name='master:http_headers' desc='Other headers to be used with an HTTP request. Separate multiple headers with CRLF.'/>" +
			"<input name='detail:user' desc='The user requesting authentication to use for get the detail feed.'/>" +
			"<input name='detail:password' desc='The password to use for authentication.'/>" +
			"<input name='detail:auth' desc='The authentication scheme to use.' values='basic,digest'/>" +
			"<input name='detail:http_headers' desc='Other headers to be used with an HTTP request. Separate multiple headers with CRLF.'/>";
		
		/// <summary>
		/// Kept lower case to match the lowered jointype input.
		/// </summary>
		private static string cross = "cross join";
		private static string inner = "inner join";
		private static string left_outer = "left outer join";
		private static string right_outer = "right outer join";
		private static string full_outer = "full outer join";

		/// <summary>
		/// A nested loop visits pairs in master-major order, so the output for master A lists its
		/// details in detail order before master B starts. joinedMaster and joinedDetail record the
		/// items that matched at least once, and one valueCache and one detailAttrMap are shared by
		/// all pairs. Example: for a left outer join with masters A and B and detail X, where only
		/// A matches X, the result is A+X and then B alone.
		/// </summary>
		private static StringList JoinItems(StringList masterItems, StringList detailItems, string joinType, StringList opList, MIRORELContext ctx)
		{
			StringList joined = new StringList();
			StringList joinedMaster = new StringList();
			StringList joinedDetail = new StringList();
			AttributeMap detailAttrMap = new AttributeMap();
			AttributeMap valueCache = new AttributeMap();

			for (int i=0; i < masterItems.Count; i++)
			{
				MIRORELItem masterItem = (MIRORELItem)masterItems.Get(i);
				for (int j=0; j < detailItems.Count; j++) 
				{
					MIRORELItem detailItem = (MIRORELItem)detailItems.Get(j);
					if (CheckJoinCondition(masterItem,detailItem,joinType,opList,valueCache)) 
					{
						joined.Add(CreateJoinedItem(masterItem, detailItem, ctx, detailAttrMap));
						if (!joinedMaster.Contains(masterItem))
						{
							joinedMaster.Add(masterItem);
						}
						if (!joinedDetail.Contains(detailItem))
						{
							joinedDetail.Add(detailItem);
						}
					}
				}
			}

			// Example: with 3 masters and 2 of them joined under a left or full outer join,
			// needLeft is true and the one unmatched master is appended.
			bool needLeft = (joinedMaster.Count < masterItems.Count
			             && (left_outer.Equals(joinType) || full_outer.Equals(joinType)));
			bool needRight = (joinedDetail.Count < detailItems.Count
			                  && (right_outer.Equals(joinType) ||  full_outer.Equals(joinType)));

			// if the join type is left outer join or full outer join and the some
			// master items not joined yet
			if (needLeft) 
			{
				for (int i = 0; i < masterItems.Count; ++i) 
				{
					MIRORELItem masterItem = (MIRORELItem)masterItems.Get(i);
					if (!joinedMaster.Contains(masterItem)) 
					{
						// A null detail gives a row that holds only the master's attributes.
						joined.Add(CreateJoinedItem(masterItem, null, ctx, detailAttrMap));
					}
				}
			}
			// if the join type is right outer join or full outer join and the some
			// detail items not joined yet 
			if (needRight) 
			{
				for (int i = 0; i < detailItems.Count; ++i)
				{
					MIRORELItem detailItem = (MIRORELItem)detailItems.Get(i);
					if (!joinedDetail.Contains(detailItem))
					{
						// A null master gives a row that holds only the detail's attributes, named
						// through detailAttrMap.
						joined.Add(CreateJoinedItem(null, detailItem, ctx, detailAttrMap));
					}
				}
			}
			return joined;
		}

		/// <summary>
		/// detailAttrMap keeps the rename of each detail attribute for the later joined rows.
		/// The first time a name is seen, "_detail" is added while the name clashes with the master
		/// copy, and again in a later row whose master has the name kept. Example: title clashing
		/// twice gives title_detail_detail.
		/// </summary>
		private static MIRORELItem CreateJoinedItem(MIRORELItem masterItem, MIRORELItem detailItem, MIRORELContext ctx, AttributeMap detailAttrMap) 
		{
			// The master is copied first, so the clash checks below see the master's attribute
			// names.
			MIRORELItem joinedItem = ctx.CreateItem();
			if (masterItem !=null)
				joinedItem.CopyFrom(masterItem);
			if (detailItem !=null)
			{
				string[] detailItemAttrNames = detailItem.ListAttrs();
				for (int i =0; i < detailItemAttrNames.Length; i++)
				{
					string name = detailItemAttrNames[i];
					if (detailAttrMap.ContainsKey(name))
					{
						// An earlier row's rename is reused even if this row's master has no such
						// attribute; where this row's master has it, "_detail" is added again.
						name = (string)detailAttrMap.Get(name);
						while (joinedItem.GetAttrCount(name) > 0)
						{
							name += "_detail";
						}
					}
					else 
					{
						while (joinedItem.GetAttrCount(name) > 0)
						{
							name += "_detail";
						}
						detailAttrMap.Add(detailItemAttrNames[i],name);
					}
					// All values of the detail attribute are copied, each at its own index, under
					// the possibly renamed name.
					for (int j = 0; j < detailItem.GetAttrCount(detailItemAttrNames[i]); j++)
						joinedItem.SetAttr(name, detailItem.GetAttr(detailItemAttrNames[i],j), j);
				}
			}
			return joinedItem;
		}

		/// <summary>
		/// Cross join accepts every pair. For other types all conditions must hold. An empty list
		/// would accept every pair, but ProcessJoin refuses an empty list for any type other than
		/// cross.
		/// </summary>
		private static bool CheckJoinCondition(MIRORELItem masterItem, MIRORELItem detailItem, string joinType, StringList opList, AttributeMap valueCache)
		{
			if (cross.Equals(joinType))
			{
				return true;
			}
			for (int i=0; i < opList.Count; i++)
			{
				if (!((JoinCondition)opList.Get(i)).Matches(masterItem, detailItem, valueCache))
					return false;
			}
			return true;
		}

		/// <summary>
		/// master:attr and detail:attr counts must be equal, and non-cross joins need at least one
		/// pair. conditionop is optional at each index, and a missing or empty operator becomes
		/// "=". Example: two attribute pairs with a single conditionop "&lt;" give the conditions
		/// "&lt;" and "=".
		/// </summary>
		private static void ProcessJoin(string joinType, StringList opList, MIRORELContext ctx)
		{
			int masterCount = ctx.GetInputCount("master:attr");
			int detailCount = ctx.GetInputCount("detail:attr");
			if (masterCount != detailCount)
			{
				throw ConditionHelper.CreateException("The numbers of master:attr and detail:attr are not match.");
			} 
			else if (!cross.Equals(joinType) && masterCount < 1)
			{
				throw ConditionHelper.CreateException("The " + joinType + " needs one valid join condition at least.");
			}
			int opCount = ctx.GetInputCount("conditionop");

			for (int i = 0; i < masterCount; ++i)
			{
				string conditionOp = null;
				if (opCount > i)
				{
					conditionOp = ctx.GetInput("conditionop", i);
				}
				opList.Add(new JoinCondition(ctx.GetInput("master:attr",i),ctx.GetInput("detail:attr",i),(ConditionHelper.IsEmpty(conditionOp) ? JoinCondition.Equal : conditionOp)));
			}
		}
	}
}

namespace MelmeTro.Support
{
	using System;
	using MelmeTro.FeedOps;

	/// <summary>
	/// A single comparison between a master attribute and a detail attribute, checked when
	/// constructed so that Matches only sees known operators.
	/// </summary>
	internal sealed class JoinCondition
	{
		public static string Equal = "=";
		public static string NotEqual = "<>";
		public static string Greater = ">";
		public static string Less = "<";
		public static string GreaterOrEqual = ">=";
		public static string LessOrEqual = "<=";

		private string leftAttrName;
		private string rightAttrName;
		private string op = Equal;

		internal JoinCondition(string leftAttrName, string rightAttrName, string op) 
		{
			if (ConditionHelper.IsEmpty(leftAttrName))
			{
				throw ConditionHelper.CreateException("The master attribute name should not be empty.");
			}
			if (ConditionHelper.IsEmpty(rightAttrName))
			{
				throw ConditionHelper.CreateException("The detail attribute name should not be empty.");
			}
			// The operator must equal one of the six strings exactly; surrounding spaces are not
			// trimmed.
			if (!Equal.Equals(op) && !NotEqual.Equals(op) && !Greater.Equals(op) 
				&& !Less.Equals(op) && !GreaterOrEqual.Equals(op) && !LessOrEqual.Equals(op))
			{
				throw ConditionHelper.CreateException("Invalid operator.");
			}

			this.leftAttrName= leftAttrName;
			this.rightAttrName= rightAttrName;
			this.op = op;
		}

		public bool Matches(MIRORELItem left, MIRORELItem right, AttributeMap valueCache)
		{
			// Only the first value of each attribute is compared. A null master value compares as
			// equal only to a null detail value; a null value compares below any other value.
			int result = ConditionHelper.CompareValues(left.GetAttr(leftAttrName), right.GetAttr(rightAttrName), valueCache);
			if (Equal.Equals(this.op))
			{
				return result == 0;
			}
			else if (NotEqual.Equals(this.op))
			{
				return result != 0;
			} 
			else if (Greater.Equals(this.op))
			{
				// CompareValues returns master compared with detail.
				return result > 0;
			}
			else if (Less.Equals(this.op))
			{
				return result < 0;
			}
			else if (GreaterOrEqual.Equals(this.op))
			{
				return result >= 0;
			}
			else if (LessOrEqual.Equals(this.op))
			{
				return result <= 0;
			}
			else
			{
				throw ConditionHelper.CreateException("Invalid operator " + this.op);
			}
		}
	}

	/// <summary>
	/// Fetches one feed of the join and collects a copy of each fired item in Items, in arrival
	/// order.
	/// </summary>
	internal sealed class AsyncFeedRequest : AsyncState 
	{
		private string inputPrefix;

		public StringList Items = new StringList();

		internal AsyncFeedRequest(MIRORELContext ctx, string feed, string prefix) 
		{
			// Both context references start as the join's own context.
			this.ContextUsed = this.OriginalContext = ctx;
			this.Feed = feed;
			this.inputPrefix = prefix;
		}
	

		public override void FireItem(MIRORELItem item) 
		{
			// The copy is made from ContextUsed. A MIRORELException during CopyFrom is caught, and
			// the copy is added to Items anyway.
			MIRORELItem itemCopy = ContextUsed.CreateItem();
			try 
			{
				itemCopy.CopyFrom(item);
			}
			catch (MIRORELException) 
			{
			}
			Items.Add(itemCopy);
		}

		public override void Invoke() 
		{
			// Associate an authentication object, if present, with the SubRequest
			lock (OriginalContext)
			{
				string user = OriginalContext.GetInput(inputPrefix + "user");
				string password = OriginalContext.GetInput(inputPrefix + "password");
				string method = OriginalContext.GetInput(inputPrefix + "auth");
				// Authorization is registered only when user, password and auth are all given. An
				// auth value other than basic or digest leaves Scheme at AuthSettings' default.
				if (user != null && password != null && method != null) 
				{
					AuthSettings auth = new AuthSettings();
					auth.User = user;
					auth.Password = password;
					auth.Url = Feed;
					if (method.Equals("basic"))
					{
						auth.Scheme = 0;
					}
					else if (method.Equals("digest"))
					{
						auth.Scheme = 1;
					}
					EngineState cache = ((ContextAccess)ContextUsed).GetFeedCache();
					cache.AddAuthorizationForURL(auth);
				}
			}
			// The authorization for this feed URL is already added to the engine state when
			// base.Invoke runs.
			base.Invoke();
		}

	}

    /// <summary>
    /// Shared helpers for the join: exceptions scoped to feed:join, an emptiness test, and value
    /// comparison.
    /// </summary>
    internal sealed class ConditionHelper
    {
        private const string scope = "feed:join";

        public static MIRORELException CreateException(string msg)
        {
            return new MIRORELException(scope, msg);
        }

        public static MIRORELException CreateExceptionFrom(System.Exception e)
        {
            return CreateException(e.Message);
        }

        public static bool IsEmpty(string value)
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// Tries double first, then DateTime, then keeps the string; both parses follow the current
        /// culture. Example: "10" becomes the double 10, and "abc" stays a string.
        /// </summary>
        private static object ParseValue(string value)
        {
            try
            {
                return double.Parse(value);
            }
            catch (Exception)
            {
                try
                {
                    return DateTime.Parse(value);
                }
                catch (Exception)
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Null ranks below any value, and two nulls are equal. Two values compare numerically only
        /// when both parse as doubles and by date only when both parse as dates; any other mix
        /// falls back to string comparison of the raw text. Example: "9" against "10" gives -1 as
        /// numbers, where string order would put "9" after "10".
        /// </summary>
        public static int CompareValues(string left, string right, AttributeMap valueCache)
        {
            int result = 0;
            if (left == null)
            {
                if (right != null)
                    result = -1;
            }
            else if (right == null)
            {
                result = 1;
            }
            else
            {
                // The cache is keyed by the raw text and shared across the whole join, so each
                // distinct value is parsed only once.
                object leftValue = valueCache.ContainsKey(left) ? valueCache.Get(left) : ParseValue(left);
                object rightValue = valueCache.ContainsKey(right) ? valueCache.Get(right) : ParseValue(right);
                if (leftValue is double && rightValue is double)
                {
                    result = ((double)leftValue).CompareTo((double)rightValue);
                }
                else if (leftValue is DateTime && rightValue is DateTime)
                {
                    result = ((DateTime)leftValue).CompareTo((DateTime)rightValue);
                }
                else
                {
                    result = left.CompareTo(right);
                }
                if (!valueCache.ContainsKey(left))
                    valueCache.Add(left, leftValue);
                if (!valueCache.ContainsKey(right))
                    valueCache.Add(right, rightValue);
            }
            return result;
        }
    }
}
