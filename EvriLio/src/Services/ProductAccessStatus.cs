namespace EvriLio.Services;

public enum ProductAccessStatus
{
    TrialActive,
    TrialWarning,
    TrialExpired,
    Activated
}
