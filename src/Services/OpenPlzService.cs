namespace ModernPos.Services;

// Placeholder until the customers issue lands.
public sealed class OpenPlzService
{
}
