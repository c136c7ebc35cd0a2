/*
 * Builds the main form on a new database and checks, through its private fields and menu strip,
 * that the seeded categories and drivers load in seed order, that the menu has its seven top-level
 * items and that the mode selector starts at index 0.
 */
using ModernPos.Models;

namespace ModernPos.Tests;

public class StartTests
{
    [Fact]
    public void MainFormBuildsOnFreshDatabaseWithSeededMenuAndDrivers()
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();

        // Assert.Equal on sequences also compares order, so the categories must come back in this
        // exact order.
        Assert.Equal(["Pizza", "Pasta", "Salat", "Burger", "Getränke", "Dessert"],
            TestEnv.Get<List<Category>>(form, "_categories").Select(c => c.Name));
        Assert.Equal(["Kurier 1", "Kurier 2", "Standard"],
            TestEnv.Get<List<Driver>>(form, "_drivers").Select(d => d.Name));
        Assert.Equal(["📋 Einstellungen", "Produkte", "👥 Kunden", "🚴 Fahrer", "FritzBox / VoIP", "📊 Berichte", "ℹ Hilfe"],
            form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(i => i.Text));
        Assert.Equal(0, TestEnv.Get<Controls.SegmentedControl>(form, "_modeSelector").SelectedIndex);
    }
}
