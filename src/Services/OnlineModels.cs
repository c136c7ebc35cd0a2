/*
 * Plain data classes for web shop orders with their lines and chat, and for table reservations.
 * Every string starts empty and every list starts as an empty collection, so a freshly created
 * object holds no nulls except LastMessageAt. OnlineOrderRepository.SaveMany and
 * ReservationRepository.SaveMany take lists of these objects. The only computed member is
 * TypeLabel.
 */
namespace ModernPos.Services;

/// <summary>An order of the web shop, as the online orders service reads it.</summary>
public sealed class OnlineOrder
{
    public long Id { get; set; }
    public string OrderNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string OrderType { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string RequestedTime { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DiscountTotal { get; set; }
    /// <summary>
    /// FinalTotal is the amount the report adds up for online orders; the tests set only this
    /// amount and leave Subtotal, DeliveryFee and DiscountTotal at zero.
    /// </summary>
    public decimal FinalTotal { get; set; }
    public string CourierName { get; set; } = "";
    public string Note { get; set; } = "";
    public int UnreadMessages { get; set; }
    public bool ChatClosed { get; set; }
    /// <summary>
    /// This is nullable, unlike CreatedAt, so it can stay unset while other timestamps always hold
    /// a value.
    /// </summary>
    public DateTime? LastMessageAt { get; set; }
    public string LastMessage { get; set; } = "";
    public List<OnlineOrderItem> Items { get; set; } = [];
    /// <summary>
    /// The comparison ignores case, so "Pickup" also gives the pickup label. Any other value,
    /// including an empty OrderType, falls to the delivery label.
    /// </summary>
    public string TypeLabel => OrderType.Equals("pickup", StringComparison.OrdinalIgnoreCase) ? "Abholung" : "Lieferung";
}

/// <summary>One line of an online order; Total is the line's amount (quantity times price).</summary>
public sealed class OnlineOrderItem
{
    public int Quantity { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal Total { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>An order's chat as the shop keeps it: Sender is "customer" or "shop".</summary>
public sealed class OnlineChat
{
    public bool ChatClosed { get; set; }
    public List<OnlineChatMessage> Messages { get; set; } = [];
}

/// <summary>
/// One entry of OnlineChat.Messages.
/// </summary>
public sealed class OnlineChatMessage
{
    public long Id { get; set; }
    public string Sender { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>A table reservation, as the reservation service reads it.</summary>
public sealed class Reservation
{
    public long Id { get; set; }
    public string ReservationNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusLabel { get; set; } = "";
    /// <summary>
    /// The date is kept as text. The tests fill it in the yyyy-MM-dd form, and that is the form the
    /// report's day filter is checked against.
    /// </summary>
    public string ReservationDate { get; set; } = "";
    public string ReservationTime { get; set; } = "";
    public int PeopleCount { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string Note { get; set; } = "";
    public string TableName { get; set; } = "";
    public string Source { get; set; } = "";
    /// <summary>
    /// Unlike OnlineOrder.CreatedAt, this timestamp and UpdatedAt are strings, so they are never
    /// parsed here.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
