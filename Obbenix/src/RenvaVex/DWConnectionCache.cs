/*
 * Keeps process-wide caches of cookie collections and DocuWare service connections, keyed by url,
 * user and password, plus the Windows-authentication flag for connections. URL and user are
 * lower-cased on both store and lookup, so differently cased spellings share one entry, while the
 * password stays case-sensitive. GetCookies returns null when any cached cookie has expired, and
 * GetConnection returns null when the cached connection fails a probe call. Stale entries are not
 * removed; each later lookup checks them again.
 */
using System;
using System.Linq;
using System.Net;

namespace RenvaVex
{
    internal static class DWConnectionCache
    {
        #region Private Fields

        /// <summary>
        /// Three-level key path: url, user, password.
        /// </summary>
        private static CacheDictionary<CookieCollection> _cookiesCache = new CacheDictionary<CookieCollection>();
        /// <summary>
        /// Four-level key path: url, user, password, Windows-authentication flag.
        /// </summary>
        private static CacheDictionary<DocuWare.Platform.ServerClient.ServiceConnection> _connectionCache = new CacheDictionary<DocuWare.Platform.ServerClient.ServiceConnection>();
        #endregion
        #region Public Methods

        public static void CacheCookies(string url, string user, string password, CookieCollection cookies)
        {
            // Lower-casing throws on a null url or user.
            url = url.ToLower();
            user = user.ToLower();
            _cookiesCache.CacheValue(cookies, url, user, password);
        }

        public static CookieCollection GetCookies(string url, string user, string password)
        {
            url = url.ToLower();
            user = user.ToLower();
            var result = _cookiesCache.GetValue(url, user, password);
            // One expired cookie makes the whole set unusable, so null is returned and the caller
            // has to log in again.
            if (result != null)
            {
                foreach (Cookie c in result)
                {
                    if (c.Expired)
                        return null;
                }
            }
            return result;
        }

        public static void CacheConnection(string url, string user, string password, bool withWindowsAuthentication, DocuWare.Platform.ServerClient.ServiceConnection connection)
        {
            url = url.ToLower();
            user = user.ToLower();
            _connectionCache.CacheValue(connection, url, user, password, withWindowsAuthentication);
        }

        public static DocuWare.Platform.ServerClient.ServiceConnection GetConnection(string url, string user, string password, bool withWindowsAuthentication)
        {
            url = url.ToLower();
            user = user.ToLower();
            var connection = _connectionCache.GetValue(url, user, password, withWindowsAuthentication);
            // A cached connection is only handed out after it passes CheckConnection.
            return CheckConnection(connection);
        }
        #endregion
        #region Private Methods

        private static DocuWare.Platform.ServerClient.ServiceConnection CheckConnection(DocuWare.Platform.ServerClient.ServiceConnection connection)
        {
            if (connection != null)
            {
                try
                {
                    // The probe counts as failed on any exception, including an empty
                    // Organizations sequence, where First throws.
                    connection.Organizations.First();
                }
                catch
                {
                    try
                    {
                        connection?.Disconnect();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // A throwing Disconnect is ignored and still yields null instead of the
                        // broken connection.
                        connection = null;
                    }
                }
            }
            return connection;
        }
        #endregion
    }
}
