/*
 * Joins an extra path onto an absolute URI, rebuilding it from scheme, host and port plus the
 * joined path, so any query or fragment is dropped.
 */
namespace Jalvoto.Core6.Sso.Extensions;

internal static class UriExtensions
{
    public static Uri AppendPath(this Uri uri, string path)
    {
        ArgumentNullException.ThrowIfNull(uri, nameof(uri));

        if (string.IsNullOrWhiteSpace(path))
        {
            return uri;
        }

        var fixedUri = uri.GetLeftPart(UriPartial.Authority);

        var uriAbsolutePath = uri.AbsolutePath.TrimEnd('/');
        var newPath = path.Trim('/');

        var resultPath = string.IsNullOrEmpty(newPath)
            ? uriAbsolutePath
            : $"{uriAbsolutePath}/{newPath}";

        // A path made only of slashes on a root URI leaves an empty path, and that empty path
        // becomes "/".
        if (!resultPath.StartsWith('/'))
        {
            resultPath = $"/{resultPath}";
        }

        return new Uri($"{fixedUri}{resultPath}", UriKind.Absolute);
    }
}
