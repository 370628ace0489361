namespace BridaVan.Projects.Catalog;

/// <summary>
/// <param name="RelativePath">The procedure's file under the project root.</param>
/// <param name="Call">How a test calls the procedure.</param>
/// </summary>
public sealed record ProcedureInfo(string RelativePath, string Call);
