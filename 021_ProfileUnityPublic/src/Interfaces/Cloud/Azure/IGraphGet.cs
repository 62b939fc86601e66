/*
 * Graph reads: groups are fetched asynchronously and filtered by contains, and the current user is
 * fetched synchronously.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Cloud.Azure
{
    public interface IGraphGet
    {
        Task<IList<object>> Groups(string contains = "");

        object Me();
    }
}
