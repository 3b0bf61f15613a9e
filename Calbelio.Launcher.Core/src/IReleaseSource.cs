/*
 * Declares a release source that supplies channel metadata and downloads a single asset to a path.
 */
namespace Calbelio.Launcher;

public interface IReleaseSource
{
    Channel Channel();
    void Download(AssetSpec asset, string tag, string destination);
}
