using System.Threading.Tasks;

namespace BridaVan.Desktop.Core.Updates;

public interface ICodesign {
    /// <summary>
    /// Checks the code signature of the update bundle at the given path and reports the result.
    /// </summary>
    Task<CodesignResult> VerifyAsync(string bundle);
}
