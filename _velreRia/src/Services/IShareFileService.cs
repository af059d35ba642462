/*
 * Shares a file asynchronously, given a title, a message, the file path and an authority string.
 */
using System.Threading.Tasks;

namespace _velreRia.Services
{
    public interface IShareFileService
    {
        Task Show(string title, string message, string filePath, string authority);
    }
}
