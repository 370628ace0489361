using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;
