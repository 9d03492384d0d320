// Stand-in for nopCommerce (Nop.Services.FileProviders): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Infrastructure;

namespace Nop.Services.FileProviders;

/// <summary>
/// File provider over the local file system, rooted at a directory (the host's content root)
/// </summary>
public class NopFileProvider : INopFileProvider
{
    private readonly string _rootPath;

    public NopFileProvider(string rootPath)
    {
        _rootPath = Path.GetFullPath(rootPath);
    }

    public virtual string MapPath(string path)
    {
        path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('~', '/', '\\')
            .Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

        return Path.GetFullPath(Path.Combine(_rootPath, path));
    }

    public virtual string GetFileName(string path) => Path.GetFileName(path);

    public virtual string Combine(params string[] paths) => Path.Combine(paths);

    public virtual bool DirectoryExists(string path) => System.IO.Directory.Exists(path);

    public virtual void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

    public virtual bool FileExists(string filePath) => File.Exists(filePath);

    public virtual Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);

    public virtual Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);
}
