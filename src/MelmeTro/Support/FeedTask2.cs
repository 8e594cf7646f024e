using System;
using MelmeTro;

namespace MelmeTro.Support
{
    internal sealed class FeedTask2 : AuthenticatedFeedOp
    {
        public String FeedAlias;
    }
}
