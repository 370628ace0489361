using System.Threading.Tasks;

namespace BridaVan.Configuration;

/// <summary>
/// Per-user stored values, read and removed by key.
/// </summary>
public interface IUserValues
{
    Task<string> GetAsync(string key);
    Task RemoveAsync(string key);
}
