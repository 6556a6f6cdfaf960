/*
 * Contract for asynchronously picking a document, with the result given as a string.
 */
using System.Threading.Tasks;

namespace NeoBeat.DependencyServices
{
    public interface IDocumentProvider
    {
        Task<string> PickDocument();
    }
}
