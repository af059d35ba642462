/*
 * Returns the platform storage folder path.
 */
namespace _velreRia.Services
{
    public interface IFileService
    {
        string GetStorageFolderPath();
    }
}
