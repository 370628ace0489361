using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Shared;

namespace BridaVan.AppData.Models;

/// <summary>
/// A Google Vertex AI account — the project, one location and the service account the calls run as.
/// </summary>
public sealed record VertexSpec([Description("The Google Cloud project.")] string ProjectId, [Description("A Vertex location, such as us-central1 - or global.")] string Location, [Description("The whole service account key as JSON.")][property: Secret] string CredentialsJson);
