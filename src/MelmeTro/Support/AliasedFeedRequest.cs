/*
 * Authenticated feed request that also carries its SQL table name.
 */
using System;
using MelmeTro;

namespace MelmeTro.Support
{
    internal sealed class AliasedFeedRequest : AuthenticatedFeedOp
    {
        public String FeedAlias;
    }
}
