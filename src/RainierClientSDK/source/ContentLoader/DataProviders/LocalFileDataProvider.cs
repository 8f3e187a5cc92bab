/*
 * Reads a content path as raw bytes from the first search folder that holds the file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader.DataProviders
{
    public class LocalFileDataProvider : IDataProvider
    {
        // Relative paths are looked up next to the running program and the SDK assembly, then in the current directory.
        private static readonly string[] SearchFolders =
        {
            AppContext.BaseDirectory,
            Path.GetDirectoryName(typeof(LocalFileDataProvider).Assembly.Location) ?? string.Empty,
            string.Empty
        };

        public DataSourceType DataSourceType => DataSourceType.Local;

        public async Task<LoadResult> Load(DataSourceContext context)
        {
            foreach (var folder in SearchFolders)
            {
                // Path.Combine keeps context.Path as it is when the path is rooted, so an absolute
                // path is checked directly; the empty folder makes a relative path resolve against
                // the current directory.
                var path = Path.Combine(folder, context.Path);
                if (File.Exists(path))
                {
                    return new LoadResult(await File.ReadAllBytesAsync(path));
                }
            }

            // ContentLoader catches this and moves on to its next strategy.
            throw new FileNotFoundException($"'{context.Path}' was found neither next to the SDK nor in the current directory", context.Path);
        }
    }
}
