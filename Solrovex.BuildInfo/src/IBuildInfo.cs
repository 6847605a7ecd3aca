/*
 * Declares read-only string properties describing a build, such as product names, version, release
 * date, configuration and culture, for implementers to supply.
 */
namespace Solrovex.BuildInfo
{
    public interface IBuildInfo
    {
        string Company { get; }
        string Copyright { get; }
        string ProductDisplayName { get; }
        string ProductFullName { get; }
        string Trademark { get; }
        string Version { get; }
        string ReleaseDate { get; }
        string Configuration { get; }
        string Culture { get; }
    }
}
