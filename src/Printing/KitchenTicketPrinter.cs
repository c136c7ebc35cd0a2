/*
 * Sorts cart lines into one kitchen ticket per menu category and prints each ticket on that
 * category's printer. It also prints a cancellation ticket that lists every item of an order.
 * PrintTickets keeps only non-extra lines whose product code and category both resolve and whose
 * category has kitchen printing enabled; extra lines are attached under their parent's ticket
 * line. PrintCancellation builds a single bucket for the whole order. Each bucket goes to
 * PrintOne, which picks a paper layout from settings, renders text with BuildText and draws it
 * with Draw. Any exception is caught, and the caller gets false plus the message in error.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Printing;

public sealed class KitchenTicketPrinter
{
    private readonly MenuRepository _menu;
    private readonly SettingsRepository _settings;

    public KitchenTicketPrinter(MenuRepository menu, SettingsRepository settings)
    {
        _menu = menu;
        _settings = settings;
    }

    /// <summary>
    /// Passes an empty order note, so BuildText prints no order-note section.
    /// </summary>
    public bool PrintTickets(IEnumerable<OrderLine> cart, OrderMode mode, string customerName, out string error)
    {
        return PrintTickets(cart, mode, customerName, "", out error);
    }

    public bool PrintTickets(IEnumerable<OrderLine> cart, OrderMode mode, string customerName, string orderNote, out string error)
    {
        error = "";
        try
        {
            // Codes match case-insensitively; duplicate product codes under that comparison, or
            // duplicate category ids, throw here, so the method returns false and nothing is
            // printed.
            Dictionary<string, Product> products = _menu.GetProducts().ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
            Dictionary<int, Category> categories = _menu.GetCategories().ToDictionary(c => c.Id);
            Dictionary<int, KitchenBucket> buckets = [];
            // Filled in one pass over the cart, so an extra only attaches if its parent came
            // earlier; extras whose parent was skipped, for example because its category has
            // printing disabled, are dropped.
            Dictionary<Guid, KitchenLine> lineMap = [];
            Dictionary<Guid, KitchenBucket> bucketMap = [];

            foreach (OrderLine line in cart)
            {
                if (!line.IsExtra && products.TryGetValue(line.Code, out Product? product) &&
                    categories.TryGetValue(product.CategoryId, out Category? category) &&
                    category.KitchenPrintEnabled)
                {
                    if (!buckets.TryGetValue(category.Id, out KitchenBucket? bucket))
                    {
                        bucket = new KitchenBucket(category);
                        buckets[category.Id] = bucket;
                    }

                    KitchenLine kitchenLine = new(line.Quantity, line.Name, line.Note);
                    bucket.Lines.Add(kitchenLine);
                    lineMap[line.LineId] = kitchenLine;
                    bucketMap[line.LineId] = bucket;
                }
                else if (line.IsExtra && line.ParentLineId != Guid.Empty &&
                    lineMap.TryGetValue(line.ParentLineId, out KitchenLine? parentLine) &&
                    bucketMap.ContainsKey(line.ParentLineId))
                {
                    // For example, the name "Cheese" with the note " double " becomes "Cheese -
                    // Notiz: double".
                    parentLine.Extras.Add(string.IsNullOrWhiteSpace(line.Note) ? line.Name : line.Name + " - Notiz: " + line.Note.Trim());
                }
            }

            // Each bucket is printed as its own job, so if a later job throws, the earlier tickets
            // have already been sent and the method still returns false.
            foreach (KitchenBucket bucket in buckets.Values.Where(b => b.Lines.Count > 0))
            {
                PrintOne(bucket, mode, customerName, orderNote, _settings);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool PrintCancellation(Order order, out string error)
    {
        error = "";
        try
        {
            // A made-up category with Id -1 carries the title line and the printer; PrinterName2
            // is tried first, then PrinterName1, and a blank result leaves the system default
            // printer.
            KitchenBucket bucket = new(new Category
            {
                Id = -1,
                Name = "Storno",
                KitchenPrinterName = _settings.Get("PrinterName2", _settings.Get("PrinterName1", ""))
            });
            foreach (OrderItem item in order.Items)
            {
                bucket.Lines.Add(new KitchenLine(item.Quantity, item.Name, item.Note));
            }

            // The order number is zero-padded to six digits, so 42 prints as "STORNO BESTELLUNG
            // 000042".
            PrintOne(bucket, order.Mode, order.CustomerName, order.Note, _settings, $"STORNO BESTELLUNG {order.OrderNumber:000000}");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void PrintOne(KitchenBucket bucket, OrderMode mode, string customerName, string orderNote, SettingsRepository settings, string title = "KUECHENBON")
    {
        // Paper is chosen the same way as the printer, and PrintLayout.FromName falls back to the
        // 80mm layout for any name it does not know.
        PrintLayout layout = PrintLayout.FromName(settings.Get("PrinterPaper2", settings.Get("PrinterPaper1", "80mm")));
        string text = BuildText(bucket, mode, customerName, orderNote, layout, title);
        using PrintDocument doc = new();
        // When no name is set, PrintDocument keeps its default printer.
        if (!string.IsNullOrWhiteSpace(bucket.Category.KitchenPrinterName))
        {
            doc.PrinterSettings.PrinterName = bucket.Category.KitchenPrinterName;
        }

        doc.DocumentName = "IxroNor Kuechenbon";
        // Margins are in hundredths of an inch.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 4, 4);
        doc.DefaultPageSettings.PaperSize = new PaperSize(layout.Name, layout.PaperWidth, layout.PaperHeight);
        // The text is built before printing starts; Draw never sets HasMorePages, so the whole
        // ticket prints as a single page.
        doc.PrintPage += (_, e) => Draw(e.Graphics!, text, layout);
        doc.Print();
    }

    private static string BuildText(KitchenBucket bucket, OrderMode mode, string customerName, string orderNote, PrintLayout layout, string title)
    {
        StringBuilder sb = new();
        sb.AppendLine(title);
        sb.AppendLine(bucket.Category.Name.ToUpperInvariant());
        // Separators are LineWidth characters long, for example 34 dashes on 80mm paper.
        sb.AppendLine(new string('-', layout.LineWidth));
        sb.AppendLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        sb.AppendLine(mode.ToString());
        if (!string.IsNullOrWhiteSpace(customerName))
        {
            sb.AppendLine("Kunde: " + customerName.Trim());
        }
        if (!string.IsNullOrWhiteSpace(orderNote))
        {
            sb.AppendLine(new string('-', layout.LineWidth));
            sb.AppendLine("BESTELLNOTIZ:");
            // Only the order note is wrapped; item lines, notes and extras are printed at full
            // length.
            foreach (string noteLine in Wrap(orderNote.Trim(), layout.LineWidth))
            {
                sb.AppendLine(noteLine);
            }
        }
        sb.AppendLine(new string('-', layout.LineWidth));
        foreach (KitchenLine line in bucket.Lines)
        {
            sb.AppendLine($"{line.Quantity}x {line.Name}");
            if (!string.IsNullOrWhiteSpace(line.Note))
            {
                sb.AppendLine("  Notiz: " + line.Note.Trim());
            }
            foreach (string extra in line.Extras)
            {
                sb.AppendLine("  " + extra);
            }
        }
        sb.AppendLine(new string('-', layout.LineWidth));
        sb.AppendLine();
        return sb.ToString();
    }

    private static void Draw(Graphics g, string text, PrintLayout layout)
    {
        PrintLayout.FitMonoPage(g);
        using Font font = new("Consolas", layout.FontSize + 1f);
        using Font headFont = new("Consolas", layout.BigFontSize + 1f, FontStyle.Bold);
        float y = layout.TopMargin;
        // AppendLine ends each line with Environment.NewLine, so splitting on it gives back the
        // built lines, including trailing empty ones.
        foreach (string line in text.Split(Environment.NewLine))
        {
            string trimmed = line.TrimEnd();
            // Any line that ToUpperInvariant leaves unchanged counts as a heading, so the category
            // name, "BESTELLNOTIZ:", dash separators and the digits-only date line are all drawn
            // in the bold font.
            Font currentFont = trimmed == "KUECHENBON" || trimmed.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase) || trimmed == trimmed.ToUpperInvariant() ? headFont : font;
            // NoClip: Mono keeps each layout rectangle's clip, so without it only the first two lines print;
            // NoWrap: a line wider than the substitute font allows runs on rather than breaking.
            g.DrawString(trimmed, currentFont, Brushes.Black, new RectangleF(layout.LeftMargin, y, layout.PrintableWidth, currentFont.GetHeight(g) + 4f), new StringFormat(StringFormatFlags.NoClip | StringFormatFlags.NoWrap));
            // The step is the font height plus 3, while the drawing rectangle allows height plus
            // 4.
            y += currentFont.GetHeight(g) + 3f;
        }
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        string remaining = text.Trim();
        // Wrap cuts hard at width, even mid-word; an 80-character note at width 34 yields pieces
        // of 34, 34 and 12 characters, assuming no spaces fall at the cut points.
        while (remaining.Length > width)
        {
            yield return remaining[..width];
            remaining = remaining[width..].TrimStart();
        }
        if (remaining.Length > 0)
        {
            yield return remaining;
        }
    }

    /// <summary>
    /// Holds the lines of one category's ticket, together with the category that supplies its title
    /// and printer.
    /// </summary>
    private sealed class KitchenBucket(Category category)
    {
        public Category Category { get; } = category;
        public List<KitchenLine> Lines { get; } = [];
    }

    /// <summary>
    /// One ticket line; Extras receives the later cart lines that are extras of this line.
    /// </summary>
    private sealed class KitchenLine(int quantity, string name, string note)
    {
        public int Quantity { get; } = quantity;
        public string Name { get; } = name;
        public string Note { get; } = note;
        public List<string> Extras { get; } = [];
    }
}
