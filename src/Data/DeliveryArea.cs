/*
 * Defines a delivery area as a zone plus its zip code, city and street.
 */
namespace ModernPos.Data;
public sealed record DeliveryArea(string Zone, string Zip, string City, string Street);
