/*
 * Contracts to find default files in a root folder, match a request path against them, and give a
 * path its fallback file.
 */
using IxvaLia.ObbenixApi;

namespace IxvaLia.Middleware.SpaFallback
{
    public interface IDefaultFilesFinder
    {
        FallbackFile[] GetDefaultFiles(string rootFolder);
    }

    public interface IFallbackPathProvider
    {
        FallbackFile GetFallbackPath(RequestPath requestPath);
    }

    public interface IMatchPathToFileStrategy
    {
        FallbackFile Match(RequestPath requestPath, FallbackFile[] fallbackFiles);
    }
}
