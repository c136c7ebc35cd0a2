/*
 * Plain data classes for the catalog, extras, customers, drivers, calls and saved orders. Logic
 * lives only in Product and OrderLine. Product chooses the price and the tax rate for an order
 * mode, and OrderLine is an editable row that raises change notifications so a bound view
 * refreshes its total. Order and OrderItem just hold the values, totals included, that callers
 * set.
 */
using System.ComponentModel;

namespace ModernPos.Models;

public sealed class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public bool KitchenPrintEnabled { get; set; }
    public string KitchenPrinterName { get; set; } = "";
    public string ColorHex { get; set; } = "";
    public string TextColorHex { get; set; } = "";
}

public sealed class Product
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal PriceDelivery { get; set; }   // Lieferung (0 -> Preis)
    public decimal PricePickup { get; set; }     // Abholung  (0 -> Preis)
    public decimal PriceRestaurant { get; set; } // Restaurant(0 -> Preis)
    public decimal TaxRate { get; set; } = 2.6m;
    public bool IsAlcohol { get; set; }
    public string ExtraSelectionMode { get; set; } = "Keine";
    public int SortOrder { get; set; }
    public string ColorHex { get; set; } = "";
    public string TextColorHex { get; set; } = "";

    /// <summary>
    /// A mode-specific price counts only when it is above zero; otherwise Price is used. Every mode
    /// other than Abholung and Restaurant takes PriceDelivery. Example: Price 18.50 with
    /// PricePickup 0 gives 18.50 for Abholung, and PriceRestaurant 21 gives 21 for Restaurant.
    /// </summary>
    public decimal PriceFor(OrderMode mode) => mode switch
    {
        OrderMode.Abholung => PricePickup > 0 ? PricePickup : Price,
        OrderMode.Restaurant => PriceRestaurant > 0 ? PriceRestaurant : Price,
        _ => PriceDelivery > 0 ? PriceDelivery : Price
    };

    /// <summary>
    /// The rate depends only on IsAlcohol and the mode; the TaxRate property is not read here. A
    /// non-alcoholic item outside Restaurant gets 2.6. Alcohol in any mode, or any item in
    /// Restaurant, gets 8.1.
    /// </summary>
    public decimal TaxRateFor(OrderMode mode)
    {
        if (!IsAlcohol && mode != OrderMode.Restaurant)
        {
            return 2.6m;
        }

        return 8.1m;
    }
}

public sealed class ExtraGroupInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class Extra
{
    public int Id { get; set; }
    public string Group { get; set; } = "Mit";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public string ColorHex { get; set; } = "";
    public string TextColorHex { get; set; } = "";
}

/// <summary>
/// Only Quantity and UnitPrice raise PropertyChanged. Name and Note change without any event.
/// </summary>
public sealed class OrderLine : INotifyPropertyChanged
{
    public bool IsExtra { get; init; }
    public bool IsFree { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; set; } = "";
    public decimal TaxRate { get; init; } = 2.6m;
    public string ExtraSelectionMode { get; init; } = "Keine";
    public Guid ParentLineId { get; init; } = Guid.Empty;
    /// <summary>
    /// Each instance gets a fresh Guid unless an initializer sets one. ParentLineId stays
    /// Guid.Empty unless it is set.
    /// </summary>
    public Guid LineId { get; init; } = Guid.NewGuid();
    private int _quantity;
    public int Quantity
    {
        get => _quantity;
        // Returns early when the value is unchanged, so no event is raised. LineTotal has no
        // setter, so its change is announced here and in UnitPrice. Example: quantity 2 to 3 at
        // 4.50 raises Quantity, then LineTotal, which now reads 13.50.
        set { if (_quantity == value) return; _quantity = value; OnChanged(nameof(Quantity)); OnChanged(nameof(LineTotal)); }
    }
    private decimal _unitPrice;
    public decimal UnitPrice
    {
        get => _unitPrice;
        set { if (_unitPrice == value) return; _unitPrice = value; OnChanged(nameof(UnitPrice)); OnChanged(nameof(LineTotal)); }
    }
    /// <summary>
    /// Computed on every read, so it always matches the current quantity and unit price.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice;
    public string Note { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscribers, raising an event does nothing.
    /// </summary>
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public sealed class Customer
{
    public int Id { get; set; }
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public string Street { get; set; } = "";
    public string Floor { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class Driver
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
}

public sealed class Order
{
    public long Id { get; set; }
    public int OrderNumber { get; set; }
    public int InvoiceNumber { get; set; }
    /// <summary>
    /// Defaults to local time at construction unless it is assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool IsPaid { get; set; }
    public bool IsCancelled { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public OrderMode Mode { get; set; }
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerStreet { get; set; } = "";
    public string CustomerFloor { get; set; } = "";
    public string CustomerZip { get; set; } = "";
    public string CustomerCity { get; set; } = "";
    public string DriverName { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Delivery { get; set; }
    public decimal Discount { get; set; }
    public DiscountKind DiscountKind { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal Total { get; set; }
    public string Note { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so Items is not null on a new order.
    /// </summary>
    public List<OrderItem> Items { get; set; } = [];
}

public sealed class CallEntry
{
    /// <summary>
    /// Id and Time are fixed when the entry is created; CustomerName and Status can still change
    /// afterwards.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime Time { get; init; } = DateTime.Now;
    public string Phone { get; init; } = "";
    public string Source { get; init; } = "";
    public string CustomerName { get; set; } = "";
    public CallStatus Status { get; set; }
}

public sealed class OrderItem
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored as set, not computed from Quantity times UnitPrice as it is in OrderLine.
    /// </summary>
    public decimal LineTotal { get; set; }
    public decimal TaxRate { get; set; }
    public bool IsExtra { get; set; }
    public string Note { get; set; } = "";
}
