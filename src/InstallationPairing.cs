/*
 * Two positional records, one for requests and one for responses, each carry one activation code
 * string.
 */
namespace RenvaLin;

public sealed record ActivateInstallationRequest(string ActivationCode);

public sealed record InstallationPairingResponse(string ActivationCode);
