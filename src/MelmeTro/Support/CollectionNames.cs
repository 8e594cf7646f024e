// The provider's names for collections and helpers that exist once under another name.
global using StringAccumulator = SqlQueryBuilder.TextBuffer;
global using TextBuffer = SqlQueryBuilder.TextBuffer;
global using EntryEnumerator = MelmeTro.Support.KeyEnumerator;
global using StringUtils = MelmeTro.Support.StringUtil;
global using ColumnItem = MelmeTro.Support.IItemAttributes;
global using ItemCopy = MelmeTro.Support.FeedResponse;
global using ColumnParser = MelmeTro.Support.NameValidator;
global using ColumnSet = MelmeTro.Support.AttributeMap;
