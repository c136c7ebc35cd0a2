using System.Net;

namespace ModernPos;

/// <summary>
/// The few newer framework members the code uses that net48 and Polyfill do not provide.
/// </summary>
internal static class Compat
{
    extension(TextBox box)
    {
        /// <summary>
        /// A grey hint inside the box, shown while the box is empty; a click on it focuses the box.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = new Label { Text = value, AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(Dns)
    {
        public static async Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return await Dns.GetHostAddressesAsync(host);
        }
    }
}
