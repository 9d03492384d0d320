// Stand-in for nopCommerce (Nop.Core.Infrastructure): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Infrastructure;

/// <summary>
/// File system access rooted at the host's content root ("~/" maps there)
/// </summary>
public interface INopFileProvider
{
    string MapPath(string path);

    string GetFileName(string path);

    string Combine(params string[] paths);

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    bool FileExists(string filePath);

    Task<byte[]> ReadAllBytesAsync(string filePath);

    Task WriteAllBytesAsync(string filePath, byte[] bytes);
}
