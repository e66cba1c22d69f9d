/*
 * Maps a file kind plus a name to a single path string.
 */
namespace EltaTia.Creator.Storage
{
    public interface IFilePathProvider
    {
        string PathOf(FileKind kind, string name);
    }
}
