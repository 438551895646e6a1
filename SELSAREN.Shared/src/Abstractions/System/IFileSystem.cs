/*
 * File contract on string paths: an existence check, whole reads and writes as strings, deletion
 * and directory creation.
 */
using System.Threading.Tasks;

namespace SELSAREN.Shared.Abstractions.System;

public interface IFileSystem
{
    /// <summary>
    /// The only synchronous member; the rest return Tasks with optional cancellation.
    /// </summary>
    bool FileExists(
        string path);

    Task<string> ReadAsync(
        string path,
        CancellationToken cancellationToken = default);

    Task WriteAsync(
        string path,
        string contents,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        string path,
        CancellationToken cancellationToken = default);

    Task CreateDirectoryAsync(
        string path,
        CancellationToken cancellationToken = default);


}
