/*
 * Unit checks for the wallet's rule helpers. Each test calls one static helper or small service
 * directly, using files in its own temporary folder. They cover the send fee reserve and amount
 * rounding, QR payment parsing against a network, the wallet catalog's fallback copy, the PIN
 * lockout and the saved recipients file.
 */
using System;
using System.IO;
using Xunit;

public class WalletRuleTests
{
    /// <summary>
    /// Each call makes a new folder with a random name, so tests never share files.
    /// </summary>
    static string Temp() { string path = Path.Combine(Path.GetTempPath(), "belterel-rules-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

    [Fact]
    public void SendAmountsKeepAFeeReserveAndRoundDown()
    {
        Assert.Equal(0.0001m, PmcSendPreferences.Reserve(0.0001m, 1));
        // The reserve grows with the second argument: seven gives 0.000115, where one gives just
        // the base fee.
        Assert.Equal(0.000115m, PmcSendPreferences.Reserve(0.0001m, 7));
        // A balance below the reserve yields zero, never a negative spendable amount.
        Assert.Equal(0m, PmcSendPreferences.Spendable(0.00005m, 0.0001m, 1));
        // A third of 1 has more than eight decimals; the result keeps eight and rounds down to
        // 0.33333333.
        Assert.Equal(0.33333333m, PmcSendPreferences.Fraction(1m, 1m / 3));
        string path = Path.Combine(Temp(), "send.bin");
        PmcSendPreferences.Save(path, 1.25m);
        Assert.Equal(1.25m, PmcSendPreferences.Load(path));
        // Nine decimal places is finer than allowed, so Save throws instead of rounding.
        Assert.Throws<ArgumentException>(() => PmcSendPreferences.Save(path, 0.000000001m));
    }

    [Fact]
    public void QrPaymentsMustMatchTheNetworkAndCarryAValidAmount()
    {
        decimal? amount;
        Assert.Equal("prl1qabcdefghij0123456789xyz", PmcQrTools.Parse("pearl:prl1qabcdefghij0123456789xyz?amount=1.5", "mainnet", out amount));
        Assert.Equal(1.5m, amount);
        // A bare address with no scheme is accepted, and then no amount is reported.
        Assert.Equal("tprl1qabcdefghij0123456789xyz", PmcQrTools.Parse("tprl1qabcdefghij0123456789xyz", "testnet2", out amount));
        Assert.Null(amount);
        // A testnet address under mainnet is refused, as are a foreign scheme and an amount with
        // nine decimals.
        Assert.Throws<InvalidDataException>(() => PmcQrTools.Parse("pearl:tprl1qabcdefghij0123456789xyz", "mainnet", out amount));
        Assert.Throws<InvalidDataException>(() => PmcQrTools.Parse("bitcoin:prl1qabcdefghij0123456789xyz", "mainnet", out amount));
        Assert.Throws<InvalidDataException>(() => PmcQrTools.Parse("pearl:prl1qabcdefghij0123456789xyz?amount=0.000000001", "mainnet", out amount));
        using (var image = PmcQrTools.Generate("pearl:prl1qabcdefghij0123456789xyz?amount=2", "none.png"))
            Assert.Equal("pearl:prl1qabcdefghij0123456789xyz?amount=2", PmcQrTools.Decode(image));
    }

    [Fact]
    public void WalletCatalogFallsBackToThePreviousCopyAndRefusesDamage()
    {
        string path = Path.Combine(Temp(), "catalog.json");
        // With no catalog file yet, Load still returns a catalog whose first entry is marked
        // legacy.
        Assert.True(PmcWalletCatalog.Load(path).Wallets[0].Legacy);
        var catalog = new PmcWalletCatalog(); catalog.Wallets.Add(new PmcWalletEntry { Id = Guid.NewGuid().ToString("N"), Name = "Savings" });
        // Saving twice leaves a previous copy beside the file, which Load reads when the main file
        // is broken.
        catalog.Save(path); catalog.Save(path);
        File.WriteAllText(path, "{broken");
        Assert.Equal("Savings", PmcWalletCatalog.Load(path).Wallets[0].Name);
        // A damaged previous copy, here an Id that climbs out of its folder, makes Load throw
        // instead of accepting it.
        File.WriteAllText(path + ".previous", "{\"Wallets\":[{\"Id\":\"../x\",\"Name\":\"Bad\"}],\"Selected\":{}}");
        Assert.Throws<InvalidDataException>(() => PmcWalletCatalog.Load(path));
        Assert.Throws<InvalidDataException>(() => PmcWalletCatalog.EntryDirectory(null, "regtest"));
    }

    [Fact]
    public void PinLocksOutAfterFiveWrongTriesAndRemovingItClearsEverything()
    {
        var pin = new PmcPinService(Temp());
        Assert.Throws<ArgumentException>(() => pin.Set("12ab"));
        pin.Set("246810");
        Assert.True(pin.Verify("246810"));
        // Five wrong PINs lock the service, after which even the right PIN throws.
        for (int i = 0; i < 5; i++) Assert.False(pin.Verify("000000"));
        Assert.Throws<InvalidOperationException>(() => pin.Verify("246810"));
        pin.Remove();
        Assert.False(pin.Enabled);
        Assert.False(pin.Verify("246810"));
    }

    [Fact]
    public void RecipientsSurviveASaveAndAnUnreadableFileGivesAnEmptyList()
    {
        string path = Path.Combine(Temp(), "recipients.bin");
        var store = new PmcRecipientStore();
        store.Saved.Add(new PmcRecipient { Name = "Alice", Address = "prl1qalice", Network = "mainnet" });
        store.Save(path);
        Assert.Equal("Alice", PmcRecipientStore.Load(path).Saved[0].Name);
        // A file not written by Save gives an empty list rather than an exception.
        File.WriteAllText(path, "not protected");
        Assert.Empty(PmcRecipientStore.Load(path).Saved);
    }
}
