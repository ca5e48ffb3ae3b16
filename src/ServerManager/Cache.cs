/*
 * Keeps objects in the current request's session state under a string key, so each value is per
 * user session.
 */
using System.Web;

namespace ServerManager
{
    public class Cache
    {
        public static void Set(object obj, string cacheKey)
        {
            HttpContext.Current.Session[cacheKey] = obj;
        }
        
        public static object Get(string cacheKey)
        {
            return HttpContext.Current.Session[cacheKey];
        }
    }
}
