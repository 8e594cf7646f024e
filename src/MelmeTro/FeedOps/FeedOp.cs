using System;
using System.Threading;
using MelmeTro.Support;

namespace MelmeTro.FeedOps
{
	public static class Core
	{
		public const string FEEDNS = "<ns prefix='feed' name='http://www.feedengine.example/ns?FeedOps/v1'/>";
	}

	/// <summary>
	/// The base of the operations that read feeds: the inputs they share (credentials, proxy,
	/// nolocal, parallel) and the helpers that apply them.
	/// </summary>
	public class FeedOp
	{
		protected MIRORELContext ctx;

		public const string HTTP_INFO =
			"<input name='user' desc='The user name to use for HTTP authentication.'/>" +
			"<input name='password' desc='The password to use for HTTP authentication.'/>" +
			"<input name='auth' desc='The authentication scheme to use.' values='basic,digest'/>" +
			"<input name='http_headers' desc='Other headers to be used with an HTTP request. Separate multiple headers with CRLF.'/>" +
			"<input name='timeout' desc='The timeout of the HTTP request in seconds.' default='60'/>";

		public const string HTTP_INFO_LIST =
			"<input name='user#' desc='The user name to use for HTTP authentication, one for each feed.'/>" +
			"<input name='password#' desc='The password to use for HTTP authentication, one for each feed.'/>" +
			"<input name='auth#' desc='The authentication scheme to use, one for each feed.' values='basic,digest'/>" +
			"<input name='http_headers#' desc='Other headers to be used with an HTTP request, one for each feed. Separate multiple headers with CRLF.'/>";

		public const string PROXY_INFO =
			"<input name='proxy_auto' desc='Use the proxy settings of the system.' values='true,false'/>" +
			"<input name='proxy_server' desc='The proxy server to use.'/>" +
			"<input name='proxy_port' desc='The port of the proxy server.'/>" +
			"<input name='proxy_user' desc='The user name to use for the proxy.'/>" +
			"<input name='proxy_password' desc='The password to use for the proxy.'/>" +
			"<input name='proxy_auth' desc='The authentication scheme of the proxy.' values='basic,digest'/>" +
			"<input name='proxy_type' desc='The type of the proxy.' values='http'/>" +
			"<input name='proxy_ssl' desc='The SSL mode of the proxy.'/>";

		public const string NO_LOCAL = "<input name='nolocal' desc='Refuse feeds that are local files, operations or loopback addresses.' values='true,false'/>";

		public const string PARALLEL_SWITCH = "<input name='parallel' desc='Fetch the feeds in parallel.' values='true,false'/>";

		/// <summary>
		/// Keeps user, password, auth (basic unless digest) and http_headers for the feed input's URL.
		/// </summary>
		public static void ProcessFeedAuthParamInput(MIRORELContext ctx)
		{
			string user = ctx.GetInput("user"), password = ctx.GetInput("password"), headers = ctx.GetInput("http_headers");
			if (ctx.GetInput("feed") == null || (user == null || password == null) && headers == null)
				return;
			AuthSettings auth = new AuthSettings();
			auth.Url = ctx.GetInput("feed");
			auth.User = user;
			auth.Password = password;
			auth.Scheme = "digest".Equals(ctx.GetInput("auth")) ? 1 : 0;
			auth.Headers = headers;
			((ContextAccess)ctx).GetEngineState().AddAuthorizationForURL(auth);
		}

		/// <summary>
		/// Applies the proxy inputs, when any is given, and returns the settings they replace (else null).
		/// </summary>
		public static HttpProxySettings ProcessProxyParamInput(MIRORELContext ctx)
		{
			if (ctx.GetInput("proxy_server") == null && ctx.GetInput("proxy_auto") == null)
				return null;
			EngineState state = ((ContextAccess)ctx).GetEngineState();
			HttpProxySettings saved = state.Proxy;
			state.Proxy = new HttpProxySettings { server = ctx.GetInput("proxy_server"), port = ctx.GetInput("proxy_port"),
				user = ctx.GetInput("proxy_user"), password = ctx.GetInput("proxy_password"), type = ctx.GetInput("proxy_type"),
				auto = ctx.GetInput("proxy_auto"), auth = ctx.GetInput("proxy_auth"), ssl = ctx.GetInput("proxy_ssl") };
			return saved;
		}

		public static void RestoreProxySettings(MIRORELContext ctx, HttpProxySettings saved)
		{
			if (saved != null)
				((ContextAccess)ctx).GetEngineState().Proxy = saved;
		}

		/// <summary>
		/// Throws unless every feed is an http(s) URL of a host other than the loopback.
		/// </summary>
		public static void CheckLocalAccess(string[] feeds)
		{
			foreach (string feed in feeds)
			{
				Uri uri;
				if (feed == null || !Uri.TryCreate(feed, UriKind.Absolute, out uri) || uri.Scheme != "http" && uri.Scheme != "https" || uri.IsLoopback)
					throw new MIRORELException("mirorel:nolocal", "The feed '" + feed + "' is local and nolocal is set.");
			}
		}

		/// <summary>
		/// Runs state.Invoke on a worker thread; its error is kept in LastException and DoneEvent is set when it ends.
		/// </summary>
		public static void StartParallel(AsyncState state)
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				try { state.Invoke(); }
				catch (Exception e) { state.LastException = e; }
				finally { state.DoneEvent.Set(); }
			});
		}

		/// <summary>
		/// Waits for all of them and rethrows the first error.
		/// </summary>
		public static void WaitAll(AsyncState[] states)
		{
			foreach (AsyncState state in states)
				state.DoneEvent.WaitOne();
			foreach (AsyncState state in states)
				if (state.LastException != null)
					throw state.LastException;
		}
	}
}
