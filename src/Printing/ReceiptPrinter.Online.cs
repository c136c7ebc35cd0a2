using System.Text;
using System.Text.RegularExpressions;
using ModernPos.Services;

namespace ModernPos.Printing;

public sealed partial class ReceiptPrinter
{
    /// <summary>
    /// Prints a web shop order as an order ticket on the receipt printer (not an invoice: the
    /// shop bills it).
    /// </summary>
    public bool PrintOnlineOrder(OnlineOrder order, out string error) =>
        PrintText(BuildOnlineOrderText(order, Layout.LineWidth), out error);

    /// <summary>
    /// The ticket text, width characters a line: title, order, customer, items with their
    /// amounts, totals and the not-an-invoice line.
    /// </summary>
    public static string BuildOnlineOrderText(OnlineOrder order, int width)
    {
        var sb = new StringBuilder();
        var rule = new string('-', width);
        // Text left, amount right; too long, they stay one space apart.
        string Row(string left, string right) =>
            left.Length + right.Length < width ? left.PadRight(width - right.Length) + right : left + " " + right;
        // Free text wraps between words at the line width.
        void Add(string text) => sb.Append(Regex.Replace(text.Trim(), $@"(.{{1,{width}}})(?:\s+|$)", "$1" + Environment.NewLine));
        sb.AppendLine(L10n.T("OnlineReceiptTitle"));
        sb.AppendLine($"#{(string.IsNullOrWhiteSpace(order.OrderNumber) ? order.Id.ToString() : order.OrderNumber)} · {order.TypeLabel}");
        sb.AppendLine(order.CreatedAt.ToString("dd.MM.yyyy HH:mm"));
        if (!string.IsNullOrWhiteSpace(order.RequestedTime)) sb.AppendLine($"{L10n.T("Time")}: {order.RequestedTime}");
        sb.AppendLine(rule);
        foreach (var line in new[] { order.CustomerName, order.CustomerPhone, order.Street, $"{order.Zip} {order.City}", order.PaymentMethod })
            if (!string.IsNullOrWhiteSpace(line)) Add(line);
        if (!string.IsNullOrWhiteSpace(order.Note)) Add($"{L10n.T("Note")}: {order.Note}");
        sb.AppendLine(rule);
        foreach (var item in order.Items)
        {
            sb.AppendLine(Row($"{item.Quantity}x {item.Name}", item.Total.ToString("0.00")));
            if (!string.IsNullOrWhiteSpace(item.Note)) sb.AppendLine("  " + item.Note.Trim());
        }
        sb.AppendLine(rule);
        sb.AppendLine(Row(L10n.T("Subtotal"), order.Subtotal.ToString("0.00")));
        if (order.DeliveryFee != 0) sb.AppendLine(Row(L10n.T("DeliveryFee"), order.DeliveryFee.ToString("0.00")));
        if (order.DiscountTotal != 0) sb.AppendLine(Row(L10n.T("Discount"), "-" + order.DiscountTotal.ToString("0.00")));
        sb.AppendLine(Row(L10n.T("TOTAL"), "CHF " + order.FinalTotal.ToString("0.00")));
        sb.AppendLine(rule);
        Add(L10n.T("NotInvoice"));
        return sb.ToString();
    }
}
