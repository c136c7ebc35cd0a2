namespace ModernPos.Models;

/// <summary>
/// Order channel. The first three are in the order of the mode selector's segments; TakeAway is
/// only the fallback for a stored mode that does not parse.
/// </summary>
public enum OrderMode
{
    Delivery,
    Abholung,
    Restaurant,
    TakeAway
}

public enum DiscountKind
{
    None,
    Percent,
    Amount
}

public enum CallStatus
{
    Neu,
    Geoeffnet,
    Bestellt
}
