using MelmeTro;

namespace MelmeTro.Support {
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	// This class creates, copies and converts items.
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	internal class ItemFactory {
        public static MIRORELItem NewItem()
        {
            FeedResponse data = new FeedResponse();

            IItemAttributes item = new IItemAttributes(data);
            // Both new items and copies get the same SetPersistent(true) setting.
            item.SetPersistent(true);
            return item;
        }

		public static MIRORELItem CloneItem(MIRORELItem source) {
			FeedResponse data = new FeedResponse();
			// The source must be an IItemAttributes; any other MIRORELItem makes this cast throw.
			FeedResponse sourceData = ((IItemAttributes) source).Unwrap();
			data.CopyFrom(sourceData, true);

			IItemAttributes item = new IItemAttributes(data);
			item.SetPersistent(true);
			return item;
		}

		public static ItemList<MIRORELItem> ToItemList(StringList list)
		{
			ItemList<MIRORELItem> items = new ItemList<MIRORELItem>();
			for (int i = 0; i < list.Size(); i++)
			{
				// Each entry in the list must already be an MIRORELItem, or the cast throws.
				items.Add((MIRORELItem)list.GetAt(i));
			}

			return items;
		}
	} // End of class ItemFactory.
} // End of namespace MelmeTro.Support.
