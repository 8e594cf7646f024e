/*
 * Searches a feed's items for keywords and keeps the items that satisfy them, ranked by how many
 * matches they have. Exec chooses the match scheme, collects the attribute names and tokenises the
 * query into SearchTerm objects. It then calls the feed with itself as callback. For each item,
 * FireItem joins the values of each searched attribute, tests every term, counts matches and
 * applies the +, -, | rules. Accepted copies are tagged with feed:matchcount and feed:match#, and
 * Exec sorts and pushes them afterwards. The terms are shared across items and reset for each one.
 * Filter sets actAsFilter first, so words with no directive exclude items instead of selecting
 * them.
 */
namespace MelmeTro.FeedOps
{
	using System;
	using MelmeTro.Support;

	/// <summary>
	/// Provides a search operation for a feed.
	/// </summary>
	public class Search : FeedOp, MIRORELOperation, MIRORELCallback
	{
		/// <summary>
		/// Filled by FireItem during ctx.Call, then sorted and pushed by Exec.
		/// </summary>
		private ObjectList items = new ObjectList(); // Matched items
		/// <summary>
		/// Values for searchType and SearchTerm.Mode; FireItem treats any mode it does not list as
		/// case-insensitive.
		/// </summary>
		private const int CASE_INSENSITIVE = 0;
		private const int CASE_SENSITIVE = 1;
		private const int REGEX = 2;
		private const int GLOB=3;
		/// <summary>
		/// Set by Filter before base.Exec; AddSearchelement reads it to choose the kind for words
		/// without a directive.
		/// </summary>
		protected internal bool actAsFilter = false;
        private ObjectList searchElements = new ObjectList(); // Search Elements
		private int searchType = CASE_INSENSITIVE;
		/// <summary>
		/// Set when any listed attribute is "*"; FireItem then searches every attribute of each
		/// item.
		/// </summary>
		private bool applyToAll = false;
        bool stripXml=false;
		private StringList searchFields;

		/// <summary>
		/// Describe the usage of this operation.
		/// </summary>
		/// <returns>XML string describing the available options in the service.</returns>
		public virtual string Info()
		{
			return "<mirorel:info desc='Searches the items in a feed for the specified search string. " +
				"You can add directives (inclusion criteria) to a search a keyword by adding a special " +
				"character as the first character of the keyword. The character (-) excludes the items that match " +
				"the keyword and the character (+) requires the items to match the keyword (in this case it is not sufficient to have some other matching keyword).'>" +
				Core.FEEDNS + HTTP_INFO +
				PROXY_INFO +
				NO_LOCAL +
				"<input name=feed desc='The url of the feed to be searched.' required='true'/>" +
				"<input name=attrs desc='A space separated list of attributes to search, use * to search all attributes.' default='*'/>" +
				"<input name=query desc='A space separated list of keywords. Use quotes to search for a multi-word phrase. Repeat a quote to escape it.' req='true'/>" +
				"<input name=scheme desc='The scheme used to match the keyword to the text.' default='CASE-INSENSITIVE' values='CASE-INSENSITIVE, CASE-SENSITIVE, GLOB, REGEX' req='true'/>" +
                "<input name=removexml desc='Strip the XML/HTML markup from attributes before searching.' default='false' values='false, true'/>" +
				"<output name=feed:match# desc='The attributes that matched the search criteria.'/>" +
				"<output name=feed:matchcount desc='The number of matches found in the item.'/>" +
				"<output name='*:*' desc='The attributes from the feeds specified.'/>" +
			"</mirorel:info>";
		}

		/// <summary>
		/// Perform the search upon the items.
		/// </summary>
		/// <param name="ctx">A context interface.</param>
		public virtual void Exec(MIRORELContext ctx)
		{
			this.ctx = ctx;
			if (!FeedHelper.IsInPushMode())
				FeedHelper.Init(ctx, null);
			HttpProxySettings proxySettings = null;
			try
			{
				string[] inputs = new string[1];
				inputs[0] = ctx.GetInput("feed");
				String scheme = null;

				scheme = ctx.GetInput("scheme");
				stripXml = MIRORELUtils.GetAsBool(ctx.GetInput("removexml"));

				// A scheme matching none of the four names leaves searchType unchanged, which is
				// CASE_INSENSITIVE initially.
				if (scheme.Equals("CASE-INSENSITIVE"))
				{
					searchType = CASE_INSENSITIVE;
				}
				else if (scheme.Equals("CASE-SENSITIVE"))
				{
					searchType = CASE_SENSITIVE;
				}
				else if (scheme.Equals("GLOB"))
				{
					searchType = GLOB;
				}
				else if (scheme.Equals("REGEX"))
				{
					searchType = REGEX;
				}
				if ("true".Equals(ctx.GetInput("nolocal")))
					FeedOp.CheckLocalAccess(inputs);
				FeedOp.ProcessFeedAuthParamInput(ctx);
				proxySettings = FeedOp.ProcessProxyParamInput(ctx);

				// Find search attributes
				searchFields = FeedHelper.Split(ctx.GetInput("attrs")," ,");
				int i = 0;
				while (i<searchFields.Count)
				{
					string field = (string) searchFields[i];
					if (field.Equals("*"))
					{
						applyToAll = true;
						break;
					}
					i++;
				}

				// Parse the query string
				ReadQuery(ctx.GetInput("query"));
				// The feed is called with this object as callback, so FireItem runs once for each
				// item it yields.
				ctx.Call(ctx.GetInput("feed"), ctx.CreateItem(), this, ctx.CreateItem());

				// Push matched items to output, do this in the order of matchcount.
				MIRORELItemSorter sorter =
					new MIRORELItemSorter(new string[]{"feed:matchcount"},new bool[]{false},new int[]{MIRORELItemSorter.NUMBER});
				// The sorter sorts feed:matchcount as a number, not ascending, so items with more
				// matches come first.
				items.Sort(sorter);
				// Every item here already met the criteria in FireItem, so no further test is
				// needed.
				for (int j=0; j< items.Count; j++)
				{
					MIRORELItem item = (MIRORELItem) items.Get(j);
					ctx.GetOutputItem().CopyFrom(item);
                    ctx.PushItem();
				}

			}
			finally
			{
				FeedOp.RestoreProxySettings(ctx, proxySettings);
			}
		}


		/// <summary>
		/// The first character is a directive only when it is +, - or |, and it is removed from the
		/// word. Example: "+rss" gives a MUST_MATCH term "rss". Without a directive, Search makes a
		/// MAY_MATCH term and Filter a MUST_NOT_MATCH term.
		/// </summary>
		protected internal void AddSearchelement(string searchWord)
		{
			SearchTerm searchElement = new SearchTerm();

			switch(searchWord[0])
			{
				// Must match, used as filter
				case '+':
					searchElement.Kind = SearchTerm.MUST_MATCH;
					searchWord = searchWord.Substring(1);
					break;
				// Must not match, used as filter
				case '-':
					searchElement.Kind = SearchTerm.MUST_NOT_MATCH;
					searchWord = searchWord.Substring(1);
					break;
					// May match, included in search metadata
				case '|':
					searchElement.Kind = SearchTerm.MAY_MATCH;
					searchWord = searchWord.Substring(1);
					break;
				default:
					// No directive
					if (!actAsFilter)
						searchElement.Kind = SearchTerm.MAY_MATCH;
					else 
						searchElement.Kind = SearchTerm.MUST_NOT_MATCH;
					break;
			}

			searchElement.Mode = searchType;
			searchElement.Word = searchWord;
			searchElements.Add(searchElement);
		}

		/// <summary>
		/// Single and double quotes toggle one shared flag and are dropped from the words. Example:
		/// foo "bar baz" -qux gives the words foo, bar baz and -qux.
		/// </summary>
		protected internal void ReadQuery(string query)
		{
			string searchWord ="";
			bool inQuotes = false;

			for (int i=0; i< query.Length; i++)
			{
				switch (query[i])
				{
					case ' ' :
						// A space inside quotes is kept in the word. Spaces outside quotes only
						// end a word, so a run of them adds no empty or space-led word.
						if (!inQuotes && searchWord.Length > 0)
						{
							AddSearchelement(searchWord);
							searchWord = "";
						}
						else if (inQuotes)
							searchWord += query[i];
						break;
					case '\"' :
					case '\'' :
						inQuotes = !inQuotes;
						break;
					default :
						searchWord += query[i];
						break;
				}
			}

			// The last word has no trailing space, so it is added here; an unclosed quote still
			// yields its collected text.
			if (searchWord.Length !=0)
				AddSearchelement(searchWord);
		}

		public void FireItem(MIRORELItem item)
		{
			MIRORELItem itemCopy = ctx.CreateItem();
			XmlInputHandler xmlHandler = new XmlInputHandler();

			// With "*", the field list is replaced for each item by that item's own attribute
			// names, so different items can search different fields.
			if (applyToAll)
				searchFields = ((IItemAttributes)item).Unwrap().GetAttrNames("*");

			itemCopy.CopyFrom(item);

			// A new meta data element for each match
			for (int j=0; j<searchElements.Count; j++)
			{
				SearchTerm term = (SearchTerm) searchElements.Get(j);
				term.Matched = false;
				term.MatchedAttrs = new ObjectList();
			}

			// Construct the string to be compared from the items
			// contained in the attributes 
			for (int i=0; i< searchFields.Count; i++)
			{
				// All values of one attribute are joined with no separator. Example: values "ab"
				// and "cd" give "abcd", which matches "bc".
				string fieldText = "";

				string searchFieldName = (string) searchFields[i];

				for(int m=0; m< itemCopy.GetAttrCount(searchFieldName); m++)
				{
					string value = itemCopy.GetAttr(searchFieldName,m);
					// Markup is stripped from each value separately, before the values are joined.
					if (stripXml)
					{
						value = xmlHandler.ParseXml(value);
					}
					fieldText += value;
				}
				for (int j=0; j<searchElements.Count; j++)
				{
					SearchTerm searchElement = (SearchTerm) searchElements.Get(j);
					switch (searchElement.Mode)
					{
						case REGEX :
							if (FeedHelper.IsRegexMatch(searchElement.Word, fieldText)) 
							{
								// Each attribute in which a term matches is recorded once for that
								// term.
								searchElement.MatchedAttrs.Add(searchFieldName);
							}
							break;
						case CASE_SENSITIVE :
							if (fieldText.IndexOf(searchElement.Word) != -1)
							{
								searchElement.MatchedAttrs.Add(searchFieldName);
							}
							break;
						case GLOB :
							if (FeedHelper.SearchUsingGlob(fieldText, searchElement.Word) == true)
							{
								searchElement.MatchedAttrs.Add(searchFieldName);
							}
							break;
						// Covers CASE_INSENSITIVE and any unknown mode by lower-casing both the
						// text and the word.
						default:
							if (fieldText.ToLower().IndexOf(searchElement.Word.ToLower()) != -1)
							{
								searchElement.MatchedAttrs.Add(searchFieldName);
							}
							break;
					}
				}
			}

			// Calculate the match count
			int matchCount = 0;
			for (int j=0; j<searchElements.Count; j++)
			{
				SearchTerm searchElement = (SearchTerm) searchElements.Get(j);
				if(searchElement.Kind !=SearchTerm.MUST_NOT_MATCH)
					matchCount+=searchElement.MatchedAttrs.Count;
			}

			// A MUST_MATCH term needs its own match. A MAY_MATCH term is satisfied when any
			// counted term matched, so one matching word covers every MAY_MATCH word. Any
			// MUST_NOT_MATCH hit rejects the item, and with no terms at all every item is kept
			// with a count of 0.
			bool meetsCriteria = true;
			for (int j=0; j<searchElements.Count; j++)
			{
				SearchTerm searchElement = (SearchTerm) searchElements.Get(j);
				if (searchElement.Kind == SearchTerm.MUST_MATCH)
				{
					if(searchElement.MatchedAttrs.Count >0)
						searchElement.Matched = true;
					else 
						meetsCriteria = false;
				}

				if (searchElement.Kind == SearchTerm.MAY_MATCH)
				{
					if (matchCount > 0)
						searchElement.Matched = true;
					else
						meetsCriteria = false;
				}

				if (searchElement.Kind == SearchTerm.MUST_NOT_MATCH)
				{
					if (searchElement.MatchedAttrs.Count <= 0)
						searchElement.Matched = true;
					else
						meetsCriteria = false;
				}
			}

			if (meetsCriteria)
			{
				// Only kept items are tagged. feed:match# is set once per matched attribute per
				// counted term, so an attribute matched by two terms is written twice.
				itemCopy.SetAttr("feed:matchcount",Convert.ToString(matchCount));
				for (int j=0; j<searchElements.Count; j++)
				{
					SearchTerm searchElement = (SearchTerm) searchElements.Get(j);
					if (searchElement.Kind != SearchTerm.MUST_NOT_MATCH)
					{
						for (int k=0; k<searchElement.MatchedAttrs.Count; k++)
						{
							string matchedString  = (string) searchElement.MatchedAttrs.Get(k);
							itemCopy.SetAttr("feed:match#", matchedString);
						}
					}
				}

				items.Add(itemCopy);
			}
		}

		/// <summary>
		/// One parsed query word: its text, match mode and kind, plus the per-item results that
		/// FireItem resets and fills.
		/// </summary>
		internal sealed class SearchTerm
		{
			public const int MUST_MATCH = 0;
			public const int MUST_NOT_MATCH = 1;
			public const int MAY_MATCH = 2;

			public string Word;
			/// <summary>
			/// These defaults are replaced by AddSearchelement for every term it creates.
			/// </summary>
			public int Mode = CASE_SENSITIVE;
			public int Kind = MUST_MATCH;
			public bool Matched = false;
			public ObjectList MatchedAttrs = new ObjectList();
		}
	}

	/// <summary>
	/// Filter the items in a feed based on a search string.
	/// </summary>
	public class Filter : Search 
	{
		/// <summary>
		/// Describe the usage of this operation.
		/// </summary>
		/// <returns>XML string describing the available options in the service.</returns>
		public override string Info()
		{
			return "<mirorel:info desc='Filters the items in a feed that contain the specified filter string. " +
				"This operation is simply the opposite of feedSearch.'>" +
				Core.FEEDNS + HTTP_INFO +
				PROXY_INFO +
				NO_LOCAL +
				"<input name=feed desc='The url of the feed to be searched.' required='true'/>" +
				"<input name=attrs desc='A space separated list of attributes (rss:title, rss:description etc.) used to compare with the query words.' default='*'/>" +
                  "<input name=query desc='A space separated list of keywords used to remove items from the feed. Use quotes to search for a multi-word phrase.' req='true'/>" +
                "<input name=removexml desc='A boolean to decide whether or not to strip the XML/HTML markup from attributes before searching.' default='false' values='false, true'/>" +
                "<input name=scheme desc='The scheme used to match the keyword to the text.' default='CASE-INSENSITIVE' " +
				"values='CASE-INSENSITIVE, CASE-SENSITIVE, REGEX, GLOB' req='true'/>" +
				"<output name=feed:match# desc='Attributes that matched the search criteria. Only available if you include search words (+ or |).'/>" +
				"<output name=feed:matchcount desc='Number of matches found in the item. Only available if you include search words (+ or |).'/>" +
				"<output name='*:*' desc='Attributes from the feeds specified.'/>" +
			"</mirorel:info>";
		}

		/// <summary>
		/// Perform the search upon the items.
		/// </summary>
		/// <param name="ctx">A context interface.</param>
		public override void Exec(MIRORELContext ctx)
		{
			// Must be set before base.Exec, whose ReadQuery turns words without a directive into
			// MUST_NOT_MATCH terms, so items containing them are dropped.
			actAsFilter = true;
			if (!FeedHelper.IsInPushMode())
				FeedHelper.Init(ctx, null);
			base.Exec(ctx);
		}

    }
	
}
