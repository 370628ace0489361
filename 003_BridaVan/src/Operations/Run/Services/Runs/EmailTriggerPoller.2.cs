using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

public sealed partial class EmailTriggerPoller
{
	/// <summary>The poller as the app registers it: the mail accounts' passwords come from the project's secrets, when
	/// there are any.</summary>
	public EmailTriggerPoller(ProjectTriggers binder, TriggerFirer firer, ISecretStore? secrets = null)
		: this(binder, firer, secrets is null ? NoSecretsAsync : secrets.GetAllAsync)
	{
	}
}
