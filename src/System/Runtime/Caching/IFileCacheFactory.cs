// ReSharper disable once CheckNamespace
namespace System.Runtime.Caching {
    public interface IFileCacheFactory {
        IFileCache Create();
    }
}
